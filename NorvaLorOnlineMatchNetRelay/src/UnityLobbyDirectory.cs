using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using NorvaLor.Online.Party;
using Unity.Services.Authentication;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using UnityEngine;

namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// Lobby discovery through Unity Lobby: listings are hosted games, `IsPrivate = false`,
    /// carrying `join` (the relay code), `riders` and `free`; Lobby's server-side filters and
    /// ordering do the search. The host holds its own listing alive with a 15 s heartbeat.
    /// </summary>
    public sealed class UnityLobbyDirectory : ILobbyDirectory
    {
        /// <summary>
        /// Compared against the difference of two Tick times, so it is in the same units as the
        /// `now` passed to Tick.
        /// </summary>
        public const float BeatS = 15.0f;

        private string lobbyId;

        private float lastBeat;

        private bool busy;

        public bool Listed => lobbyId != null;

        private static void SignedIn()
        {
            // Every lobby call needs a signed-in session. Checking first reports that plainly
            // rather than as a service error.
            if (!AuthenticationService.Instance.IsSignedIn) throw new InvalidOperationException("NOT SIGNED IN TO THE ONLINE SERVICE");
        }

        public async Task<LobbyListing[]> Find(int seats)
        {
            SignedIn();
            // Filter and order both use N1, which Data indexes as `free`. At most 25 lobbies come
            // back, each with at least `seats` free, emptiest first. With seats = 2, listings
            // showing 0 or 1 free never arrive.
            var r = await LobbyService.Instance.QueryLobbiesAsync(new QueryLobbiesOptions { Count = 25, Filters = new List<QueryFilter> { new QueryFilter(QueryFilter.FieldOptions.N1, seats.ToString(CultureInfo.InvariantCulture), QueryFilter.OpOptions.GE) }, Order = new List<QueryOrder> { new QueryOrder(false, QueryOrder.FieldOptions.N1) } });
            var l = new List<LobbyListing>();
            foreach (var lb in r.Results)
            {
                // Our own listing is skipped. A listing missing any of the three keys, or with a
                // count that doesn't parse, is dropped instead of failing the whole search.
                if (lb.Id == lobbyId || lb.Data == null) continue;
                if (!lb.Data.TryGetValue("join", out var j) || !lb.Data.TryGetValue("free", out var fr) || !lb.Data.TryGetValue("riders", out var rd)) continue;
                if (!int.TryParse(fr.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var free) || !int.TryParse(rd.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var riders)) continue;
                l.Add(new LobbyListing { Join = j.Value, Free = free, Riders = riders });
            }
            return LobbyDirectories.Pick(l, seats);
        }

        private static Dictionary<string, DataObject> Data(string join, int riders, int free)
        {
            return new Dictionary<string, DataObject>
            {
                ["join"] = new DataObject(DataObject.VisibilityOptions.Public, join),
                // free is indexed so the ORDER BY that decides who is emptiest is a server sort.
                ["free"] = new DataObject(DataObject.VisibilityOptions.Public, free.ToString(CultureInfo.InvariantCulture), DataObject.IndexOptions.N1),
                ["riders"] = new DataObject(DataObject.VisibilityOptions.Public, riders.ToString(CultureInfo.InvariantCulture), DataObject.IndexOptions.N2)
            };
        }

        public async Task List(string join, int riders, int free)
        {
            SignedIn();
            // The first call creates the lobby with room for 8; later calls only replace its data.
            if (lobbyId == null)
            {
                var l = await LobbyService.Instance.CreateLobbyAsync("keeper", 8, new CreateLobbyOptions { IsPrivate = false, Data = Data(join, riders, free) });
                lobbyId = l.Id;
                // The heartbeat clock starts at creation, so the first ping is due BeatS later.
                // Tick's `now` must run on this same clock.
                lastBeat = Time.realtimeSinceStartup;
                Debug.Log("[Online] FACT lobby directory: my room is listed (Unity Lobby)");
                return;
            }
            await LobbyService.Instance.UpdateLobbyAsync(lobbyId, new UpdateLobbyOptions { Data = Data(join, riders, free) });
        }

        public async Task Unlist()
        {
            var l = lobbyId;
            // Cleared before the await, so Listed is false at once, and Tick or a second Unlist
            // during the delete does nothing.
            lobbyId = null;
            if (l == null) return;
            try
            {
                await LobbyService.Instance.DeleteLobbyAsync(l);
                Debug.Log("[Online] lobby directory: my room is no longer listed");
            }
            catch (Exception e)
            {
                // A listing nobody beats expires on its own, so a failed delete is only logged.
                Debug.LogWarning("[Online] lobby directory: unlisting failed (Unity drops it within 30 s): " + e.GetType().Name);
            }
        }

        /// <summary>
        /// This is async void, so every failure has to be caught in here. `busy` stops a slow ping
        /// from overlapping the next one.
        /// </summary>
        public async void Tick(float now)
        {
            if (lobbyId == null || busy || now - lastBeat < BeatS) return;
            // Set before the ping, so a failed beat is retried only a full BeatS later, not on
            // every tick.
            lastBeat = now;
            busy = true;
            try
            {
                await LobbyService.Instance.SendHeartbeatPingAsync(lobbyId);
            }
            catch (Exception e)
            {
                // The next beat retries, and a lobby that goes quiet past the service
                // timeout stops being listed on its own.
                Debug.LogWarning("[Online] lobby directory: a heartbeat failed: " + e.GetType().Name);
            }
            finally
            {
                busy = false;
            }
        }
    }
}
