namespace NorvaLor.Rig
{
    /// <summary>What drives the rig: one RigInput per step.</summary>
    public interface IRigInputSource
    {
        RigInput Sample(float dt);
    }
}
