using ElbeLix.EvalKit.Presentation.Common.Models;
using ElbeLix.EvalKit.Serial.Data.Parameters;

using System.Collections.Generic;
using System.Linq;

namespace ElbeLix.EvalKit.Serial.XMLSerializer;
/// <summary>
/// Represents an extension to signal a numeric dropdown parameter. Provides functions for conversion.
/// </summary>
public class NumericDropdownParameterXML : BaseParameterXML
{
	/// <summary>
	/// Gets or sets the current numeric value of the parameter.
	/// </summary>
	public double Value { get; set; }

	/// <summary>
	/// Gets or sets the valid values as a list.
	/// </summary>
	public List<KeyValue> ValidValues { get; set; } = new List<KeyValue>();

	/// <summary>
	/// Converts an instance of <see cref="NumericDropdownParameter"/> to <see cref="NumericDropdownParameterXML"/>.
	/// </summary>
	/// <param name="numericDropdownParameter">The <see cref="NumericDropdownParameter"/> to convert.</param>
	public void ToNumericDropdownParameterXML(NumericDropdownParameter numericDropdownParameter)
	{
		// This must cover the same properties as ToNumericDropdownParameter. TranslatedValidValues
		// is flattened into KeyValue entries below because XmlSerializer cannot serialize a
		// Dictionary.
		Id = numericDropdownParameter.Id;
		Translations = numericDropdownParameter.Translations;
		IsReadOnly = numericDropdownParameter.IsReadOnly;
		Visible = numericDropdownParameter.Visible;
		CanWriteExpertMode = numericDropdownParameter.CanWriteExpertMode;
		IsDeviceInformation = numericDropdownParameter.IsDeviceInformation;
		Address = numericDropdownParameter.Address;
		Length = numericDropdownParameter.Length;
		Value = numericDropdownParameter.Value;
		IgnoresInterfaceBoardAddress = numericDropdownParameter.IgnoresInterfaceBoardAddress;
		SaveToProjectFile = numericDropdownParameter.SaveToProjectFile;
		SaveToCsvFile = numericDropdownParameter.SaveToCsvFile;

		// Convert the Dictionary into our serializable list.
		ValidValues = numericDropdownParameter.TranslatedValidValues.Select(kv => new KeyValue
		{
			Key = kv.Key,
			Value = kv.Value
		}).ToList();
	}

	/// <summary>
	/// Converts an instance of <see cref="NumericDropdownParameterXML"/> back to <see cref="NumericDropdownParameter"/>.
	/// </summary>
	/// <returns>The converted <see cref="NumericDropdownParameter"/>.</returns>
	public NumericDropdownParameter ToNumericDropdownParameter()
	{
		var numericDropdown = new NumericDropdownParameter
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
			IgnoresInterfaceBoardAddress = IgnoresInterfaceBoardAddress,
			SaveToProjectFile = SaveToProjectFile,
			SaveToCsvFile = SaveToCsvFile,
		};

		// Convert the valid values back into a Dictionary.
		numericDropdown.TranslatedValidValues = new Dictionary<double, List<TranslationModel>>();
		// Entries are added in file order. A Key that appears twice in the XML makes
		// Dictionary.Add throw an ArgumentException.
		foreach (KeyValue kv in ValidValues)
		{
			// An entry with no translations still maps to a list, so readers of the dictionary
			// never see a null value.
			numericDropdown.TranslatedValidValues.Add(kv.Key, kv.Value ?? new List<TranslationModel>());
		}

		return numericDropdown;
	}
}
