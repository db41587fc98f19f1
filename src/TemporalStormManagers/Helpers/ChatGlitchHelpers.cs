using System.Text;
using TemporalStormWeather.API;
using TemporalStormWeather.Utils;
namespace TemporalStormWeather.TemporalStormManagers.Helpers;
/// <summary>
/// Inserts a block glyph after every visible chat character while server-fed instability is at or
/// above 90.
/// </summary>
internal static class ChatGlitchHelpers
{
#region Variables
private const float ChatCorruptionStartInstability = 90;
private static readonly Receiver ReceiverInstance = new();
private static bool registered;
private static bool active;
#endregion

#region Internal Methods
internal static void CorruptMessage(ref string chatMessage)
{
  // Register lazily on the first chat message.
  if (!registered)
  {
    // The flag is set before registering, so a throw from Register is not retried on every
    // message.
    registered = true;
    TemporalInstabilityAPI.Register(receiver: ReceiverInstance, feed: TemporalInstabilityFeed.Server);
    Log.Debug("Registered chat corruption receiver");
  }

  // Leave the original message untouched until instability crosses the glitch point
  if (!active || string.IsNullOrEmpty(value: chatMessage))
  {
    return;
  }

  // Insert one block after each non-whitespace character while preserving line breaks
  StringBuilder builder = new(capacity: chatMessage.Length * 2);
  for (int index = 0; index < chatMessage.Length; index++)
  {
    char character = chatMessage[index];
    if (!char.IsWhiteSpace(c: character))
    {
      builder.Append(value: character);
      builder.Append(value: '□');
      continue;
    }

    builder.Append(value: character);
  }

  chatMessage = builder.ToString();
}
#endregion

#region Internal Methods
internal static void Reset()
{
  // Unregister once after a join ends so the next lobby can subscribe from a clean state.
  TemporalInstabilityAPI.Unregister(receiver: ReceiverInstance);
  registered = false;
  active = false;
}
#endregion

#region types
private sealed class Receiver : ITemporalInstability
{
#region ITemporalInstability implementations
  /// <summary>
  /// Called through the server feed. It only flips the static flag that CorruptMessage reads.
  /// </summary>
  public void SetTemporalInstabilityLevel(float temporalInstabilityLevel)
  {
    // Cache the previous state so diagnostics only log meaningful transitions.
    bool wasActive = active;
    active = temporalInstabilityLevel >= ChatCorruptionStartInstability;
    if (active != wasActive)
    {
      Log.Debug(message: active ? "Chat corruption enabled" : "Chat corruption disabled");
    }
  }

#endregion
}
#endregion
}
