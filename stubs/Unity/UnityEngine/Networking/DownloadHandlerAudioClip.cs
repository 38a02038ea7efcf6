// Stand-in for UnityEngine.Networking.DownloadHandlerAudioClip: received bytes read as an audio clip (WAV).
namespace UnityEngine.Networking
{
    public class DownloadHandlerAudioClip : DownloadHandler
    {
        AudioClip m_Clip;
        public AudioClip audioClip => m_Clip;
        /// <summary>
        /// audioType is ignored and the bytes are always read as WAV, unlike Unity.
        /// </summary>
        public DownloadHandlerAudioClip(string url, AudioType audioType) { }
        internal override void Receive(byte[] bytes, string url)
        {
            base.Receive(bytes, url);
            m_Clip = AudioClip.FromWav(bytes, System.IO.Path.GetFileNameWithoutExtension(url));
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }
}
