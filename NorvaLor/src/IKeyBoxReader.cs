namespace NorvaLor
{
    /// <summary>Reads the key box numbers a drawn HUD or menu file carries (KeyBoxes.Read).</summary>
    public interface IKeyBoxReader
    {
        bool HasKeyName(string name);
        float ReadKeyNumber(string name);
    }
}
