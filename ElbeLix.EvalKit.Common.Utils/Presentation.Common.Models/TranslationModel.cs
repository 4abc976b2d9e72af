/*
 * Stores the culture only as its name, so XML serialization writes CultureName. Culture is rebuilt
 * from that name on each read and throws for unknown names.
 */
using System.Globalization;
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Presentation.Common.Models
{
	public class TranslationModel
	{
		public string? CultureName { get; set; }

		public string? Translation { get; set; }

		[XmlIgnore]
		public CultureInfo? Culture
		{
			get
			{
				if (string.IsNullOrEmpty(CultureName))
				{
					return null;
				}

				return new CultureInfo(CultureName);
			}
			set { CultureName = value?.Name; }
		}

		public TranslationModel()
		{
			// At this point CultureName is still null, so it ends up as an empty string.
			CultureName = Culture?.Name ?? string.Empty;
		}
	}
}
