using ElbeLix.EvalKit.Serial.Data.Parameters;

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.XMLSerializer;

/// <summary>
/// Provides XML serialization and deserialization functionalities for parameters.
/// </summary>
public static class ParameterXMLSerializer
{
	/// <summary>
	/// Serializes a list of parameters to an XML file.
	/// </summary>
	/// <param name="parameterList">The list of parameters to be serialized.</param>
	/// <param name="fileName">The path to the output XML file.</param>
	public static void SerializeParameters(List<IBaseParameter> parameterList, string fileName)
	{
		// Convert the actual parameter instances into their XML models.
		var xmlModels = new List<BaseParameterXML>();
		// A null list throws here, before any file is touched.
		foreach (var param in parameterList)
		{
			// The first matching case wins, so a type derived from another listed type must sit
			// above its base case. Any parameter type not listed is left out of the file without
			// notice.
			switch (param)
			{
				case StringParameter stringParam:
					{
						var stringParamXML = new StringParameterXML();
						stringParamXML.ToStringParameterXML(stringParam);
						xmlModels.Add(stringParamXML);
						break;
					}
				case NumericParameter numericParam:
					{
						var numericParamXML = new NumericParameterXML();
						numericParamXML.ToNumericParameterXML(numericParam);
						xmlModels.Add(numericParamXML);
						break;
					}
				case NumericDropdownParameter numdropParam:
					{
						var numdropParamXML = new NumericDropdownParameterXML();
						numdropParamXML.ToNumericDropdownParameterXML(numdropParam);
						xmlModels.Add(numdropParamXML);
						break;
					}
				case StringValueDropdownParameter stringdropParam:
					{
						var stringdropParamXML = new StringValueDropdownParameterXML();
						stringdropParamXML.ToStringValueDropdownParameterXML(stringdropParam);
						xmlModels.Add(stringdropParamXML);
						break;
					}
				case BooleanParameter booleanParam:
					{
						var booleanParamXML = new BooleanParameterXML();
						booleanParamXML.ToBooleanParameterXML(booleanParam);
						xmlModels.Add(booleanParamXML);
						break;
					}
				case DividerParameter dividerParam:
					{
						var dividerParamXML = new DividerParameterXML();
						dividerParamXML.ToDividerParameterXML(dividerParam);
						xmlModels.Add(dividerParamXML);
						break;
					}
			}
		}

		// Wrap the XML models in our wrapper so that they’re serialized as <Parameter> elements.
		var wrapper = new ParametersXMLWrapper
		{
			ParametersXML = xmlModels
		};

		// Create an XmlSerializer for the new wrapper.
		var serializer = new XmlSerializer(typeof(ParametersXMLWrapper));

		// Passing false overwrites an existing file instead of appending to it.
		using (TextWriter writer = new StreamWriter(fileName, false))
			serializer.Serialize(writer, wrapper);
	}

	/// <summary>
	/// Deserializes parameters from an XML file.
	/// </summary>
	/// <param name="fileName">The path to the XML file to be deserialized.</param>
	/// <param name="boardAddress">The board address to use during parameter deserialization.</param>
	/// <returns>
	/// A list of parameters deserialized from the XML file.
	/// If deserialization fails, an empty list is returned.
	/// </returns>
	public static List<IBaseParameter> DeserializeParameters(string fileName, byte[] boardAddress)
	{
		// Every failure, such as a missing file, malformed XML or a throwing conversion, is
		// written to the console and returns an empty list. Callers therefore cannot tell a failed
		// load from a file with no parameters.
		try
		{
			List<IBaseParameter> parameterList = new List<IBaseParameter>();
			// Deserialize the wrapper holding the XML models.
			var serializer = new XmlSerializer(typeof(ParametersXMLWrapper));
			// FileShare.ReadWrite lets the file be read while another handle has it open for
			// writing.
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var wrapper = serializer.Deserialize(fs) as ParametersXMLWrapper ?? new ParametersXMLWrapper();

				// Each element is a BaseParameterXML or derived type.
				foreach (var item in wrapper.ParametersXML)
				{
					IBaseParameter param = null;

					// An element of a type not listed leaves param null and is skipped below.
					switch (item)
					{
						case StringParameterXML stringParameterXML:
							{
								param = stringParameterXML.ToStringParameter();
								break;
							}
						case NumericParameterXML numericParameterXML:
							{
								param = numericParameterXML.ToNumericParameter();
								break;
							}
						case NumericDropdownParameterXML numericDropdownParameterXML:
							{
								param = numericDropdownParameterXML.ToNumericDropdownParameter();
								break;
							}
						case StringValueDropdownParameterXML stringValueDropdownParameterXML:
							{
								param = stringValueDropdownParameterXML.ToStringValueDropdownParameter();
								break;
							}
						case BooleanParameterXML booleanParameterXML:
							{
								param = booleanParameterXML.ToBooleanParameter();
								break;
							}
						case DividerParameterXML dividerParameterXML:
							{
								param = dividerParameterXML.ToDividerParameter();
								break;
							}
					}

					if (param != null)
					{
						// The board address comes from the caller, not the file, so every
						// parameter loaded by this call gets the same value.
						param.BoardAddress = boardAddress;
						parameterList.Add(param);
					}
				}
			}

			return parameterList;
		}
		catch (Exception e)
		{
			Console.WriteLine("Deserialization has failed:" + e.Message);
			return new List<IBaseParameter>();
		}
	}
}
