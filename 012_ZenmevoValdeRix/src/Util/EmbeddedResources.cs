using System.IO;
using System.Reflection;

namespace Zenmevo.ValdeRix.Util
{
	/// <summary>
	/// Reads text files embedded in this assembly.
	/// </summary>
	public class EmbeddedResources
	{
		/// <summary>
		/// The name is relative to the root namespace, e.g. "Util.excel.xsl"; null when there is
		/// no such resource.
		/// </summary>
		public string GetEmbededdResource(string name)
		{
			var assembly = typeof(EmbeddedResources).GetTypeInfo().Assembly;
			using (Stream stream = assembly.GetManifestResourceStream("Zenmevo.ValdeRix." + name))
			{
				if (stream == null)
				{
					return null;
				}

				using (var reader = new StreamReader(stream))
				{
					return reader.ReadToEnd();
				}
			}
		}
	}
}
