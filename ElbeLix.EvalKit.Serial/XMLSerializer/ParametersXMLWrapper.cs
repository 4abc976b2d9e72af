using System.Collections.Generic;
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.XMLSerializer;

/// <summary>
/// Represents a wrapper around parameters desired to export.
/// </summary>
[XmlRoot("ParameterList")]
public class ParametersXMLWrapper
{
	/// <summary>
	/// Gets a list of XML exports of parameters.
	/// </summary>
	[XmlElement("Parameter")]
	public List<BaseParameterXML> ParametersXML { get; set; }

#pragma warning disable CS1591
	/// <summary>
	/// XmlSerializer needs a public parameterless constructor.
	/// </summary>
	public ParametersXMLWrapper()
	{
		// Starts empty, so a list with no parameters serializes as an empty root element.
		ParametersXML = new List<BaseParameterXML>();
	}
#pragma warning restore CS1591
}
