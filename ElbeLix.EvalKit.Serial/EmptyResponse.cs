/*
 * Serial response reader that only keeps its telegram id; ReadData reads nothing from the reader.
 */
using ElbeLix.EvalKit.Serial.Data;

using LanriRen.Serial.Messaging;

namespace ElbeLix.EvalKit.Serial;

internal class EmptyResponse : ISerialResponseReader, IHasTelegramId
{
	public TelegramId Id { get; }

	public EmptyResponse(TelegramId id)
	{
		Id = id;
	}

	public void ReadData(ISerialReader reader) { }
}
