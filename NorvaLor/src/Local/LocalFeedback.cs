/*
 * Gives player two their own snow track, spray and ride sound alongside the stock ones. Bind
 * builds the copies under an inactive group and uses reflection to point each stock object's
 * private contact feed at player one's rig and each copy's at player two's. It also hooks a
 * LocalRideSound onto the ride audio output when there is one. Each LateUpdate writes the
 * board-cut shader values for both tracks, and OnDestroy puts the saved feeds back and clears the
 * stock track's block.
 */
using System.Reflection;
using UnityEngine;
using NorvaLor.Feedback;

namespace NorvaLor.Local
{
    /// <summary>Adds player two's stock track, spray and their scoped audio.</summary>
    [DefaultExecutionOrder(210)]
    public sealed class LocalFeedback : MonoBehaviour
    {
        /// <summary>
        /// Private contactFeed fields on the stock types, found by reflection; Bind throws if
        /// either is missing.
        /// </summary>
        private static readonly FieldInfo TrackContact = typeof(SnowTrack).GetField("contactFeed",
            BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo SprayContact = typeof(SnowSpray).GetField("contactFeed",
            BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private SnowTrack originalTrack;
        private SnowSpray originalSpray;
        /// <summary>
        /// Feeds the stock objects held before Bind, restored in OnDestroy.
        /// </summary>
        private object trackContact, sprayContact;
        private LocalRideSound sound;
        public RideFeedbackSource Source { get; private set; }
        public SnowTrack Track { get; private set; }
        public SnowSpray Spray { get; private set; }

        public void Bind(RunManager one, RunManager two)
        {
            // The group stays inactive while the copies are built and wired, so their Awake and
            // OnEnable wait until source and feeds are in place.
            var group = new GameObject("Player two feedback");
            group.SetActive(false);
            group.transform.SetParent(transform);
            Source = group.AddComponent<RideFeedbackSource>();
            Source.rider = two.rider;
            Source.tracker = two.tracker;
            Source.run = two;

            // The first stock track and spray found in the scene are the ones copied and rewired.
            originalTrack = Object.FindAnyObjectByType<SnowTrack>();
            originalSpray = Object.FindAnyObjectByType<SnowSpray>();
            if (originalTrack == null || originalSpray == null
                || TrackContact == null || SprayContact == null)
                throw new System.InvalidOperationException(
                    "Local feedback needs the stock track, spray and scoped board contacts");
            // Saved before any swap so OnDestroy can return them.
            trackContact = TrackContact.GetValue(originalTrack);
            sprayContact = SprayContact.GetValue(originalSpray);
            // Player one is the driver for the original singleton during a run; their
            // board printed this player's slope mark and froze the spray centre.
            var rigOne = one.rider.GetComponentInChildren<NorvaLor.Rig.RiderRig>();
            var rigTwo = two.rider.GetComponentInChildren<NorvaLor.Rig.RiderRig>();
            TrackContact.SetValue(originalTrack, new BoardContactFeed(rigOne));
            SprayContact.SetValue(originalSpray, new BoardContactFeed(rigOne));

            // The copies start from the stock objects and then get player two's source, config and
            // feeds below.
            Track = Object.Instantiate(originalTrack, group.transform);
            Track.name = "Player two snow tracks";
            Spray = Object.Instantiate(originalSpray, group.transform);
            Spray.name = "Player two spray and sparks";
            Track.sourceBehaviour = Source;
            Spray.sourceBehaviour = Source;
            var contract = SnowFeedbackConfig.FromBehaviour(Source);
            Track.SetSource(contract);
            Spray.SetSource(contract);
            TrackContact.SetValue(Track, new BoardContactFeed(rigTwo));
            SprayContact.SetValue(Spray, new BoardContactFeed(rigTwo));
            group.SetActive(true);
            Track.SetBoard(rigTwo.BoardRoot);

            // Sound is optional: without a RideAudioOutput, no LocalRideSound is added.
            var output = RideAudioOutput.Instance;
            if (output != null)
            {
                sound = output.gameObject.AddComponent<LocalRideSound>();
                sound.Bind(Source, output);
            }
        }

        // The stock track owns its board cut; pose the copy once it has its own rider.
        private void LateUpdate()
        {
            BoardProperties(originalTrack);
            BoardProperties(Track);
        }

        private void BoardProperties(SnowTrack track)
        {
            // Skips a track without a board root or a valid cut.
            if (track == null || track.BoardRoot == null || !track.Board.valid) return;
            var renderer = track.GetComponent<Renderer>();
            // Reading the renderer's block first keeps any other properties already on it.
            renderer.GetPropertyBlock(block);
            var board = track.BoardRoot;
            var cut = track.Board;
            var tuning = SnowFeedbackConfig.Tuning;
            // World position of the cut centre along the board's own axes: a baseCentre of (0,
            // 0.05, 0.3) lands 0.05 along board up and 0.3 along board forward from the board
            // root.
            Vector3 c = board.position + board.right * cut.baseCentre.x
                      + board.up * cut.baseCentre.y + board.forward * cut.baseCentre.z;
            // w is 1 when tuning enables the cut and 0 otherwise; the forward and right vectors
            // carry the half length and half width in w.
            block.SetVector(BoardCut.CentreId, new Vector4(c.x, c.y, c.z, tuning.boardCut != 0 ? 1 : 0));
            block.SetVector(BoardCut.FwdId,
                new Vector4(board.forward.x, board.forward.y, board.forward.z, cut.halfLength));
            block.SetVector(BoardCut.RightId,
                new Vector4(board.right.x, board.right.y, board.right.z, cut.halfWidth));
            block.SetVector(BoardCut.UpId, board.up);
            // Feather and height are floored at 0.0001 so they stay above zero.
            block.SetVector(BoardCut.CutId, new Vector4(tuning.boardCutMargin,
                Mathf.Max(tuning.boardCutFeather, .0001f), Mathf.Max(tuning.boardCutHeight, .0001f), 0));
            renderer.SetPropertyBlock(block);
            // Empties the shared block before the next track uses it.
            block.Clear();
        }

        private void OnDestroy()
        {
            if (sound != null) Destroy(sound);
            // The copy's object is destroyed, while the stock track gets its saved feed back and
            // its board cut cleared.
            if (Track != null) Destroy(Track.gameObject);
            if (originalTrack != null)
            {
                TrackContact.SetValue(originalTrack, trackContact);
                ClearBoard(originalTrack);
            }
            if (originalSpray != null) SprayContact.SetValue(originalSpray, sprayContact);
        }

        private static void ClearBoard(SnowTrack track)
        {
            var renderer = track.GetComponent<Renderer>();
            // An empty block removes the board-cut values written each frame before ApplyLook
            // runs.
            var block = new MaterialPropertyBlock();
            renderer.SetPropertyBlock(block);
            track.ApplyLook();
        }
    }
}
