using System;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>What shows PictureWipe's frozen picture, cut between xTop and xBottom.</summary>
    public interface IWipeScreen : IDisposable
    {
        void Show(Texture frozen, float xTop, float xBottom);
        void Warm();
        void Hide();
    }
}
