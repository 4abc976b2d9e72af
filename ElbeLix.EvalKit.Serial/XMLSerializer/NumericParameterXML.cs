using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data.Parameters;

using System.Xml.Serialization;

namespace ElbeLix.EvalKit.Serial.XMLSerializer;

/// <summary>
/// Represents an extension to signal a numeric parameter. Provides functions for conversion.
/// </summary>
public class NumericParameterXML : BaseParameterXML
{
	/// <summary>
	/// Gets or sets the number of decimal places for display formatting.
	/// </summary>
	public int DecimalPlaces { get; set; }

	/// <summary>
	/// Gets or sets the minimum allowed value for the parameter.
	/// </summary>
	public double Min { get; set; }

	/// <summary>
	/// Gets or sets the maximum allowed value for the parameter.
	/// </summary>
	public double Max { get; set; } = 100;

	/// <summary>
	/// Gets or sets the step increment value for the parameter.
	/// </summary>
	public double Step { get; set; } = 1;

	/// <summary>
	/// Gets or sets the unit of measurement for the parameter.
	/// </summary>
	public string Unit { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets the format string used to display the numeric value.
	/// </summary>
	public string? Format { get; set; }

	/// <summary>
	/// Gets or sets the current numeric value of the parameter.
	/// </summary>
	public double? Value { get; set; }

	/// <summary>
	/// Gets or sets a string representation of the parameter's value.
	/// </summary>
	public string? StringValue { get; set; }

	/// <summary>
	/// Gets or sets a value indicating whether to display the numeric value in hexadecimal.
	/// </summary>
	public bool DisplayAsHex { get; set; }

	/// <summary>
	/// Gets or sets the data type of the parameter.
	/// </summary>
	public ParameterDataType DataType { get; set; }

	/// <summary>
	/// Converts an instance of <see cref="NumericParameter"/> to <see cref="NumericParameterXML"/>.
	/// </summary>
	/// <param name="numericParameter">The <see cref="NumericParameter"/> to convert.</param>
	public void ToNumericParameterXML(NumericParameter numericParameter)
	{
		// Every property copied here should also be set in ToNumericParameter. The order of the
		// assignments does not matter.
		DisplayAsHex = numericParameter.DisplayAsHex;
		Id = numericParameter.Id;
		Translations = numericParameter.Translations;
		IsReadOnly = numericParameter.IsReadOnly;
		Visible = numericParameter.Visible;
		CanWriteExpertMode = numericParameter.CanWriteExpertMode;
		IsDeviceInformation = numericParameter.IsDeviceInformation;
		Address = numericParameter.Address;
		Length = numericParameter.Length;
		// Value is nullable, so a parameter with no value round-trips as no value rather than as
		// 0.
		Value = numericParameter.Value;
		DecimalPlaces = numericParameter.DecimalPlaces;
		Min = numericParameter.Min;
		Max = numericParameter.Max;
		Step = numericParameter.Step;
		Unit = numericParameter.Unit;
		Format = numericParameter.Format;
		StringValue = numericParameter.StringValue;
		// XmlSerializer writes enum members by name, so renaming a ParameterDataType member stops
		// older files from loading.
		DataType = numericParameter.DataType;
		SaveToProjectFile = numericParameter.SaveToProjectFile;
		SaveToCsvFile = numericParameter.SaveToCsvFile;
		IgnoresInterfaceBoardAddress = numericParameter.IgnoresInterfaceBoardAddress;
	}

	/// <summary>
	/// Converts an instance of <see cref="NumericParameterXML"/> back to <see cref="NumericParameter"/>.
	/// </summary>
	/// <returns>The converted <see cref="NumericParameter"/>.</returns>
	public NumericParameter ToNumericParameter()
	{
		// When the XML omits them, the property initializers give Min 0, Max 100, Step 1 and an
		// empty Unit. StringValue is not set here, so the returned parameter keeps its own
		// StringValue.
		return new NumericParameter
		{
			Id = Id,
			DisplayAsHex = DisplayAsHex,
			Translations = Translations,
			IsReadOnly = IsReadOnly,
			Visible = Visible,
			CanWriteExpertMode = CanWriteExpertMode,
			IsDeviceInformation = IsDeviceInformation,
			Address = Address,
			Length = Length,
			Value = Value,
			DecimalPlaces = DecimalPlaces,
			Min = Min,
			Max = Max,
			Step = Step,
			Unit = Unit,
			Format = Format,
			DataType = DataType,
			SaveToProjectFile = SaveToProjectFile,
			IgnoresInterfaceBoardAddress = IgnoresInterfaceBoardAddress,
			SaveToCsvFile = SaveToCsvFile
		};
	}
}
