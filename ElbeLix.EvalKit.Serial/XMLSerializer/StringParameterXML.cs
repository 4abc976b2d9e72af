using ElbeLix.EvalKit.Serial.Data.Parameters;


namespace ElbeLix.EvalKit.Serial.XMLSerializer;
/// <summary>
/// Represents an extension to signal a string parameter. Provides functions for conversion.
/// </summary>
public class StringParameterXML : BaseParameterXML
{
	/// <summary>
	/// Gets or sets the string value of the parameter.
	/// </summary>
	public string Value { get; set; }

	/// <summary>
	/// Converts an instance of <see cref="StringParameter"/> to <see cref="StringParameterXML"/>.
	/// </summary>
	/// <param name="stringParameter">The <see cref="StringParameter"/> to convert.</param>
	public void ToStringParameterXML(StringParameter stringParameter)
	{
		// This must cover the same properties as ToStringParameter, or a property is dropped when
		// a file is saved and loaded again.
		Id = stringParameter.Id;
		Translations = stringParameter.Translations;
		IsReadOnly = stringParameter.IsReadOnly;
		Visible = stringParameter.Visible;
		CanWriteExpertMode = stringParameter.CanWriteExpertMode;
		IsDeviceInformation = stringParameter.IsDeviceInformation;
		Address = stringParameter.Address;
		Length = stringParameter.Length;
		// A null Value is left out of the XML and reads back as null.
		Value = stringParameter.Value;
		SaveToProjectFile = stringParameter.SaveToProjectFile;
		SaveToCsvFile = stringParameter.SaveToCsvFile;
		IgnoresInterfaceBoardAddress = stringParameter.IgnoresInterfaceBoardAddress;
	}

	/// <summary>
	/// Converts an instance of <see cref="StringParameterXML"/> back to <see cref="StringParameter"/>.
	/// </summary>
	/// <returns>The converted <see cref="StringParameter"/>.</returns>
	public StringParameter ToStringParameter()
	{
		// This mirrors ToStringParameterXML property for property.
		return new StringParameter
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
			SaveToCsvFile = SaveToCsvFile,
			IgnoresInterfaceBoardAddress = IgnoresInterfaceBoardAddress
		};
	}
}
