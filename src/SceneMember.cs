/*
 * Pairs a speaker's MAC address with the volume it plays at within a scene.
 */
namespace TuneBitsApp
{
    public record SceneMember(string SpeakerMac, int Volume);
}
