// Stand-in for UnityEngine.ComputeShader: a compute shader (dispatches nothing).
namespace UnityEngine
{
    public class ComputeShader : Object
    {

    }
}
