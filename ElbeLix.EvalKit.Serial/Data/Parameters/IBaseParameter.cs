using System.ComponentModel;
using ElbeLix.EvalKit.Presentation.Common.Models;
using LanriRen.Serial.Telegrams;

namespace ElbeLix.EvalKit.Serial.Data.Parameters;

/// <summary>
/// A parameter of a board, defined in a parameter XML file and read from and written to the device at its address.
/// </summary>
public interface IBaseParameter : INotifyPropertyChanged
{
    string? Id { get; set; }
    string Name { get; }
    List<TranslationModel> Translations { get; set; }
    bool IsReadOnly { get; set; }
    bool Visible { get; set; }
    bool CanWriteExpertMode { get; set; }
    bool IsDeviceInformation { get; set; }
    byte[]? Address { get; set; }
    /// <summary>
    /// Byte count on the device. It is the count asked for when reading, and the padded size of a
    /// StringParameter.
    /// </summary>
    int Length { get; set; }
    /// <summary>
    /// When true, CombinedAddress is Address alone and the board address is not added.
    /// </summary>
    bool IgnoresInterfaceBoardAddress { get; set; }
    bool SaveToProjectFile { get; set; }
    bool SaveToCsvFile { get; set; }

    /// <summary>
    /// Gets or sets the address of the board the parameter belongs to.
    /// </summary>
    byte[] BoardAddress { get; set; }

    /// <summary>
    /// Gets the device address of the parameter: board address plus address, or null for a parameter without an address.
    /// </summary>
    byte[]? CombinedAddress { get; }

    List<IBaseParameter> RelatedParameters { get; }
    ParameterGroup? ParentParameterGroup { get; set; }
    string? WarningMessage { get; set; }
    bool DisplayWarningMessageAsButton { get; set; }
    Action? ClickWarningMessage { get; set; }
    bool IsHighlighted { get; set; }
    bool HasFocus { get; set; }

    /// <summary>
    /// Occurs when the value has changed.
    /// </summary>
    event EventHandler<ParameterValueUpdateEventArgs> AfterValueUpdated;

    /// <summary>
    /// Gets the value; dynamic, as the callers take it as the type they know the parameter has (double?, string).
    /// </summary>
    dynamic GetValue();
    /// <summary>
    /// Conversion differs by type: BaseParameter unboxes, while NumericParameter converts using the
    /// current culture.
    /// </summary>
    void SetValue(object value);
    void SetValueFromBytes(byte[] value);
    byte[] GetBytesFromValue();

    /// <summary>
    /// Gets the telegram reading the parameter from the device, or null for a parameter without an address.
    /// </summary>
    ISerialTelegram<byte[]>? GetReadDataTelegram();
    /// <summary>
    /// Raises AfterValueUpdated even when the value has not changed.
    /// </summary>
    void TriggerValueUpdated();
}
