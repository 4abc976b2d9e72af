/*
 * Supplies a default two-second cancellation delay that implementers can replace with their own.
 */
namespace ElbeLix.EvalKit.Serial;

internal interface IHasCancellationDelay
{
	public TimeSpan CancellationDelay => TimeSpan.FromSeconds(2);
}
