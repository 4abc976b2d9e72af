namespace ElbeLix.EvalKit.Common.Utils.Enums
{
    /// <summary>
    /// Direction a triangle symbol points to (DirectionToDegreeConverter).
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// Up is 0, the default of an unset field.
        /// </summary>
        Up,
        Down,
        Left,
        Right
    }
}
