// Stand-in for UnityEngine.AudioSource and UnityEngine.Audio.AudioMixerGroup: plain data.
namespace UnityEngine
{
    public partial class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}
