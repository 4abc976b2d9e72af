using ElbeLix.EvalKit.Presentation.Common.Models;
using ElbeLix.EvalKit.Serial.Data.Parameters;

using System.Collections.Generic;

namespace ElbeLix.EvalKit.Serial.XMLSerializer;
/// <summary>
/// Represents an extension to signal a boolean parameter. Provides functions for conversion.
/// </summary>
public class BooleanParameterXML : BaseParameterXML
{
	/// <summary>
	/// Gets or sets the current value of the boolean parameter.
	/// </summary>
	public bool Value { get; set; }

	/// <summary>
	/// Converts an instance of <see cref="BooleanParameter"/> to <see cref="BooleanParameterXML"/>.
	/// </summary>
	/// <param name="booleanParameter">The <see cref="BooleanParameter"/> to convert.</param>
	public void ToBooleanParameterXML(BooleanParameter booleanParameter)
	{
		// Every property copied here must also be set in ToBooleanParameter. Otherwise it is lost
		// when a file is saved and loaded again.
		Id = booleanParameter.Id;
		Translations = booleanParameter.Translations;
		IsReadOnly = booleanParameter.IsReadOnly;
		Visible = booleanParameter.Visible;
		CanWriteExpertMode = booleanParameter.CanWriteExpertMode;
		IsDeviceInformation = booleanParameter.IsDeviceInformation;
		Address = booleanParameter.Address;
		Length = booleanParameter.Length;
		Value = booleanParameter.Value;
		FalseText = booleanParameter.FalseText;
		TrueText = booleanParameter.TrueText;
		IgnoresInterfaceBoardAddress = booleanParameter.IgnoresInterfaceBoardAddress;
		SaveToProjectFile = booleanParameter.SaveToProjectFile;
		SaveToCsvFile = booleanParameter.SaveToCsvFile;
	}

	/// <summary>
	/// Converts an instance of <see cref="BooleanParameterXML"/> back to <see cref="BooleanParameter"/>.
	/// </summary>
	/// <returns>The converted <see cref="BooleanParameter"/>.</returns>
	public BooleanParameter ToBooleanParameter()
	{
		// This mirrors ToBooleanParameterXML property for property, so keep the two in step.
		// TrueText and FalseText start as empty lists, so an element missing from the XML reads
		// back as an empty list rather than null.
		return new BooleanParameter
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
			FalseText = FalseText,
			TrueText = TrueText,
			IgnoresInterfaceBoardAddress = IgnoresInterfaceBoardAddress,
			SaveToProjectFile = SaveToProjectFile,
			SaveToCsvFile = SaveToCsvFile
		};
	}

	/// <summary>
	/// Gets or sets a list of translation models used for the True display text.
	/// </summary>
	public List<TranslationModel> TrueText { get; set; } = new List<TranslationModel>();

	/// <summary>
	/// Gets or sets a list of translation models used for the False display text.
	/// </summary>
	public List<TranslationModel> FalseText { get; set; } = new List<TranslationModel>();
}
