using System;

namespace Assets.Scripts.GamePlay.Network
{
    /// <summary>
    /// JSON body for outbound Move packets. <see cref="type"/> is the server discriminator ("move").
    /// </summary>
    [Serializable]
    public sealed class MovePayload
    {
        /// <summary>Target tile x (world x, rounded).</summary>
        public int x;

        /// <summary>Target tile y (world z, rounded).</summary>
        public int y;

        /// <summary>Fixed wire discriminator for the move packet.</summary>
        public string type = "move";
    }
}
