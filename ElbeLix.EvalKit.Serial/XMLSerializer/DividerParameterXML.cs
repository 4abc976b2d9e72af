using ElbeLix.EvalKit.Serial.Data.Parameters;


namespace ElbeLix.EvalKit.Serial.XMLSerializer;
/// <summary>
/// Represents an extension to signal a divider parameter. This functionality can be used to create groups.
/// In contrast to other parameters, this parameter neither has permanent communication, nor has a value.
/// </summary>
public class DividerParameterXML : BaseParameterXML
{
	/// <summary>
	/// Converts an instance of <see cref="DividerParameter"/> to <see cref="DividerParameterXML"/>.
	/// </summary>
	/// <param name="dividerParameter">The <see cref="DividerParameter"/> to convert.</param>
	public void ToDividerParameterXML(DividerParameter dividerParameter)
	{
		// This member list must match ToDividerParameter member for member. A member set here but
		// not read back there, or the other way round, is lost on a save and load round trip.
		Id = dividerParameter.Id;
		Translations = dividerParameter.Translations;
		IsReadOnly = dividerParameter.IsReadOnly;
		Visible = dividerParameter.Visible;
		CanWriteExpertMode = dividerParameter.CanWriteExpertMode;
		IsDeviceInformation = dividerParameter.IsDeviceInformation;
		Address = dividerParameter.Address;
		Length = dividerParameter.Length;
		IgnoresInterfaceBoardAddress = dividerParameter.IgnoresInterfaceBoardAddress;
		SaveToProjectFile = dividerParameter.SaveToProjectFile;
		SaveToCsvFile = dividerParameter.SaveToCsvFile;
	}

	/// <summary>
	/// Converts an instance of <see cref="DividerParameterXML"/> back to <see cref="DividerParameter"/>.
	/// </summary>
	/// <returns>The converted <see cref="DividerParameter"/>.</returns>
	public DividerParameter ToDividerParameter()
	{
		// BoardAddress is not part of the XML model, so a parameter built here has none until
		// DeserializeParameters assigns the caller's address.
		return new DividerParameter
		{
			Id = Id,
			Translations = Translations,
			IsReadOnly = IsReadOnly,
			Visible = Visible,
			CanWriteExpertMode = CanWriteExpertMode,
			IsDeviceInformation = IsDeviceInformation,
			Address = Address,
			Length = Length,
			IgnoresInterfaceBoardAddress = IgnoresInterfaceBoardAddress,
			SaveToProjectFile = SaveToProjectFile,
			SaveToCsvFile = SaveToCsvFile
		};
	}
}
