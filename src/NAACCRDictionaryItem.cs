namespace RegistryPlus.NAACCRLayout
{
	/// <summary>
	/// One item of the NAACCR data dictionary, kept by callers in EditsEngine.NAACCRDictionary.
	/// </summary>
	public class NAACCRDictionaryItem
	{
	}
}
