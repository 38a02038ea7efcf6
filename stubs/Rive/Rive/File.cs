// Stand-in for Rive.File: a Rive file read from the project's plain text format (see File.cs).
namespace Rive
{
    public class File
    {
    }
}
