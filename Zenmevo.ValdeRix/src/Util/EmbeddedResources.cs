using System.IO;

namespace Zenmevo.ValdeRix.Util
{
	/// <summary>
	/// Reads text files embedded in this assembly.
	/// </summary>
	public class EmbeddedResources
	{
		/// <summary>
		/// The name is relative to the root namespace, e.g. "Util.excel.xsl".
		/// </summary>
		public string GetEmbededdResource(string name)
		{
			using (Stream stream = typeof(EmbeddedResources).Assembly.GetManifestResourceStream("Zenmevo.ValdeRix." + name))
			{
				using (var reader = new StreamReader(stream))
				{
					return reader.ReadToEnd();
				}
			}
		}
	}
}
