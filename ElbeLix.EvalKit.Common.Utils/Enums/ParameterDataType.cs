namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// Data type of a numeric parameter on the device (name as written in the parameter XML).
    /// Byte is the default value.
    /// </summary>
    public enum ParameterDataType
    {
        /// <summary>
        /// Byte is 0, so an unset field reads as Byte.
        /// </summary>
        Byte,
        UInt16,
        Int16,
        UInt32,
        Int32,
        UInt64,
        Int64,
        Float
    }
}
