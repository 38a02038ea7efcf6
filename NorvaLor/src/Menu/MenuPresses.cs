namespace NorvaLor.Menu
{
    /// <summary>One frame of menu presses (MenuInput.Read, the storyboard and the tour make
    /// them): the steps up/down and left/right, the buttons pressed this frame, whether the
    /// player is on a pad, and what was typed.</summary>
    public struct MenuPresses
    {
        public int vertical;
        public int horizontal;
        public bool confirm;
        public bool enter;
        public bool back;
        public bool tabLeft;
        public bool tabRight;
        public bool confirmRider;
        public bool erase;
        public bool pad;
        public bool padOut;
        public string typed;
    }
}
