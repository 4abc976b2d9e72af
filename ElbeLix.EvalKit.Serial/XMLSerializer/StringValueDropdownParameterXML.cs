using ElbeLix.EvalKit.Presentation.Common.Models;
using ElbeLix.EvalKit.Serial.Data.Parameters;

using System.Collections.Generic;
using System.Linq;

namespace ElbeLix.EvalKit.Serial.XMLSerializer;
/// <summary>
/// Represents an extension to signal a string value dropdown parameter. Provides functions for conversion.
/// </summary>
public class StringValueDropdownParameterXML : BaseParameterXML
{
	/// <summary>
	/// Gets or sets the current string value of the parameter.
	/// </summary>
	public string Value { get; set; }

	/// <summary>
	/// Gets or sets the valid values as a list.
	/// </summary>
	public List<StringKeyValue> ValidValues { get; set; } = new List<StringKeyValue>();

	/// <summary>
	/// Converts an instance of <see cref="StringValueDropdownParameter"/> to <see cref="StringValueDropdownParameterXML"/>.
	/// </summary>
	/// <param name="stringValueDropdownParameter">The <see cref="StringValueDropdownParameter"/> to convert.</param>
	public void ToStringValueDropdownParameterXML(StringValueDropdownParameter stringValueDropdownParameter)
	{
		// TranslatedValidValues is flattened into StringKeyValue entries below because
		// XmlSerializer cannot serialize a Dictionary.
		Id = stringValueDropdownParameter.Id;
		Translations = stringValueDropdownParameter.Translations;
		IsReadOnly = stringValueDropdownParameter.IsReadOnly;
		Visible = stringValueDropdownParameter.Visible;
		CanWriteExpertMode = stringValueDropdownParameter.CanWriteExpertMode;
		IsDeviceInformation = stringValueDropdownParameter.IsDeviceInformation;
		Address = stringValueDropdownParameter.Address;
		Length = stringValueDropdownParameter.Length;
		IgnoresInterfaceBoardAddress = stringValueDropdownParameter.IgnoresInterfaceBoardAddress;
		SaveToProjectFile = stringValueDropdownParameter.SaveToProjectFile;
		SaveToCsvFile = stringValueDropdownParameter.SaveToCsvFile;
		// A null Value is exported as "", so after reloading it is "" rather than null.
		Value = stringValueDropdownParameter.Value ?? "";

		// Convert the Dictionary into our serializable list.
		ValidValues = stringValueDropdownParameter.TranslatedValidValues.Select(kv => new StringKeyValue
		{
			Key = kv.Key,
			Value = kv.Value
		}).ToList();
	}

	/// <summary>
	/// Converts an instance of <see cref="StringValueDropdownParameterXML"/> back to <see cref="StringValueDropdownParameter"/>.
	/// </summary>
	/// <returns>The converted <see cref="StringValueDropdownParameter"/>.</returns>
	public StringValueDropdownParameter ToStringValueDropdownParameter()
	{
		var stringValueDropdown = new StringValueDropdownParameter
		{
			Id = Id,
			Translations = Translations,
			IsReadOnly = IsReadOnly,
			Visible = Visible,
			CanWriteExpertMode = CanWriteExpertMode,
			IsDeviceInformation = IsDeviceInformation,
			Address = Address,
			Length = Length,
			Value = Value,
			SaveToProjectFile = SaveToProjectFile,
			IgnoresInterfaceBoardAddress = IgnoresInterfaceBoardAddress,
			SaveToCsvFile = SaveToCsvFile,
		};

		// Convert the valid values back into a Dictionary.
		stringValueDropdown.TranslatedValidValues = new Dictionary<string, List<TranslationModel>>();
		// A Key missing from the XML stays "" from its initializer. Duplicate keys, including two
		// empty ones, make Dictionary.Add throw.
		foreach (StringKeyValue kv in ValidValues)
		{
			// An entry with no translations still maps to a list, so the dictionary never holds a
			// null value.
			stringValueDropdown.TranslatedValidValues.Add(kv.Key, kv.Value ?? new List<TranslationModel>());
		}

		return stringValueDropdown;
	}
}
