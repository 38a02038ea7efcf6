// Stand-in for UnityEngine.Networking.UnityWebRequest: a web request handed on to HttpClient.
namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {

    }
}
