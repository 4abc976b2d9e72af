using ElbeLix.EvalKit.Presentation.Common.Models;

using System.Collections.Generic;
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.XMLSerializer;

/// <summary>
/// Represents the XML serialization model for a base parameter.
/// </summary>
[XmlInclude(typeof(NumericDropdownParameterXML))] 
[XmlInclude(typeof(StringValueDropdownParameterXML))]
[XmlInclude(typeof(BooleanParameterXML))]
[XmlInclude(typeof(StringParameterXML))]
[XmlInclude(typeof(NumericParameterXML))]
[XmlInclude(typeof(DividerParameterXML))]
public class BaseParameterXML
{
	/// <summary>
	/// Gets or sets the identifier for the parameter.
	/// </summary>
	public string Id { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether the parameter is read-only.
	/// </summary>
	public bool IsReadOnly { get; set; }

	/// <summary>
	/// Gets or sets the translations for the parameter's display text.
	/// </summary>
	public List<TranslationModel> Translations { get; set; } = new List<TranslationModel>();

	/// <summary>
	/// Gets or sets a value indicating whether the parameter is visible.
	/// </summary>
	public bool Visible { get; set; } = true;

	/// <summary>
	/// Gets or sets a value indicating whether the parameter can be written to in expert mode.
	/// </summary>
	public bool CanWriteExpertMode { get; set; } = false;

	/// <summary>
	/// Gets or sets a value indicating whether the parameter provides device information.
	/// </summary>
	public bool IsDeviceInformation { get; set; } = false;

	/// <summary>
	/// Gets or sets the address in byte representation (hexadecimal).
	/// </summary>
	[XmlElement(DataType = "hexBinary")]
	public byte[] Address { get; set; }


	/// <summary>
	/// Gets or sets the length of the parameter data in bytes.
	/// </summary>
	public int Length { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether this parameter ignores the interface board address.
	/// </summary>
	public bool IgnoresInterfaceBoardAddress { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether this parameter should be saved into the project file.
	/// </summary>
	public bool SaveToProjectFile { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether this parameter should be saved into the csv file.
	/// </summary>
	public bool SaveToCsvFile { get; set; }
}
