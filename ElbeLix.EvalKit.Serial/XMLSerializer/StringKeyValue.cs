using ElbeLix.EvalKit.Presentation.Common.Models;

using System.Collections.Generic;

namespace ElbeLix.EvalKit.Serial.XMLSerializer;
/// <summary>
/// Represents a key-value pair where the Key is a string and the Value is a list
/// of translation models.
/// </summary>
public class StringKeyValue
{
	/// <summary>
	/// Gets or sets the key.
	/// </summary>
	public string Key { get; set; } = "";

    /// <summary>
    /// Gets or sets a list of translation models.
    /// </summary>
	public List<TranslationModel> Value { get; set; } = new List<TranslationModel>();
}
