// The first scene, built in code: the scene file is not written. Each area adds its objects in a
// file of its own (FirstScene.Area.cs) by implementing one of these partial methods.
namespace NorvaLor.Player
{
    static partial class FirstScene
    {
        public static void Build()
        {
            BuildCourse();
            BuildRun();
            AddRig();
            AddFeedback();
            AddLook();
            AddStation();
        }

        // FirstScene.Ride.cs: the blank placeholder course, the run object "Run", the rider "Rider",
        // the main camera "Main Camera", Hud and TuningPanel.
        static partial void BuildCourse();
        static partial void BuildRun();
        // FirstScene.Rig.cs: the rider's RiderRig over a blank placeholder skeleton.
        static partial void AddRig();
        // FirstScene.Feedback.cs: RideFeedbackSource, RideAudioOutput, SnowTrack, SnowSpray.
        static partial void AddFeedback();
        // FirstScene.Look.cs: StreetLook.
        static partial void AddLook();
        // FirstScene.Station.cs: the placeholder station (StationRoot) and shop (ShopRoot).
        static partial void AddStation();
    }
}
