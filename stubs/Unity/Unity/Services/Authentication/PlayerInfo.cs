// Stand-in for Unity.Services.Authentication.PlayerInfo: the signed-in player's id and identities.
using System;
using System.Collections.Generic;

namespace Unity.Services.Authentication
{
    public class PlayerInfo
    {
        public string Id { get; set; }
        public List<Identity> Identities { get; set; } = new List<Identity>();
    }
}
