/*
 * Holds the string literals for skeleton bone and board locator names, with helpers that build
 * sided names by appending "_L" or "_R".
 */
namespace NorvaLor.Rig
{
    /// <summary>骨骼与挂点命名的字面值。</summary>
    public static class RigNames
    {
        public const string Root = "Root";
        public const string Hips = "Hips";
        public const string Spine = "Spine";
        public const string Chest = "Chest";
        public const string UpperChest = "UpperChest";
        public const string Neck = "Neck";
        public const string Head = "Head";

        public const string Shoulder = "Shoulder";
        public const string UpperArm = "UpperArm";
        public const string LowerArm = "LowerArm";
        public const string Hand = "Hand";
        /// <summary>
        /// Base finger names; Finger adds a joint number and a side, so Finger("Index", 2, true)
        /// gives "Index2_L".
        /// </summary>
        public static readonly string[] Fingers =
        {
            "Thumb", "Index", "Middle", "Ring", "Little"
        };

        public const string UpperLeg = "UpperLeg";
        public const string LowerLeg = "LowerLeg";
        public const string Foot = "Foot";
        public const string Toes = "Toes";

        /// <summary>二级骨（头发等）的命名前缀。</summary>
        public const string SecondaryPrefix = "Sec_";

        /// <summary>
        /// Fixed-side forms of Side, e.g. Left("Foot") is "Foot_L".
        /// </summary>
        public static string Left(string bone) => bone + "_L";
        public static string Right(string bone) => bone + "_R";

        /// <summary>left 为 true 时加 "_L"，否则加 "_R"。</summary>
        public static string Side(string bone, bool left) => bone + (left ? "_L" : "_R");
        /// <summary>
        /// The joint number comes before the side suffix; the joint value is not range-checked.
        /// </summary>
        public static string Finger(string finger, int joint, bool left) =>
            $"{finger}{joint}" + (left ? "_L" : "_R");

        // 板
        public const string BoardCenter = "Board_Center";
        public const string BoardNose = "Board_Nose";
        public const string BoardTail = "Board_Tail";
        public const string BindingFront = "Loc_Binding_Front";
        public const string BindingRear = "Loc_Binding_Rear";
        public const string GrabToeMid = "Loc_Grab_ToeMid";
        public const string GrabHeelMid = "Loc_Grab_HeelMid";
        public const string GrabToeFront = "Loc_Grab_ToeFront";
        public const string GrabHeelFront = "Loc_Grab_HeelFront";
        public const string GrabToeRear = "Loc_Grab_ToeRear";
        public const string GrabHeelRear = "Loc_Grab_HeelRear";
        /// <summary>
        /// RigBodyMeasure.Sample looks up these same nose and tail literals directly, not through
        /// these constants, so renaming one here would not change that lookup.
        /// </summary>
        public const string GrabNose = "Loc_Grab_Nose";
        public const string GrabTail = "Loc_Grab_Tail";
    }
}
