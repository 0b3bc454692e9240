using System;

namespace Assets.Scripts.GamePlay.Network
{
    /// <summary>
    /// Join handshake body: <see cref="type"/> identifies the message; JWT + character id are the logical fields.
    /// </summary>
    [Serializable]
    public sealed class JoinPayload
    {
        /// <summary>Session token from login.</summary>
        public string jwt;

        /// <summary>Id of the selected character to join with.</summary>
        public string characterId;

        /// <summary>Fixed wire discriminator for the join packet.</summary>
        public string type = "join";
    }
}
