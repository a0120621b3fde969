namespace Solrelix.ItemMarker.Framework
{
    /// <summary>
    /// The lobby's single marker-sync publication.
    /// </summary>
    public sealed class SessionMarkPublishLedger
    {
        private ulong _lobby;
        private ulong _self;
        private ulong _nonce;

        /// <summary>
        /// A value exists only when lobby, identity and nonce are all non-zero.
        /// </summary>
        public bool HasValue => _lobby != 0 && _self != 0 && _nonce != 0;

        public ulong Lobby => _lobby;

        public bool IsCurrent(ulong lobby, ulong self, ulong nonce)
        {
            // Every field must match; a ledger with a zero nonce is never current.
            return _nonce != 0 && lobby == _lobby && self == _self && nonce == _nonce;
        }

        /// <summary>The exact `imnb1` text, or null when there is nothing to advertise.</summary>
        public string Describe(ulong lobby, ulong self, ulong nonce)
        {
            // The lobby is only checked for zero here. The advertised text carries just the
            // identity and the nonce.
            if (lobby == 0 || self == 0 || nonce == 0) return null;
            return SessionMarkCapability.Format(self, nonce);
        }

        public void Commit(ulong lobby, ulong self, ulong nonce)
        {
            // The values are stored exactly as given, zeros included.
            _lobby = lobby;
            _self = self;
            _nonce = nonce;
        }

        /// <summary>Returns the lobby that held a value, or 0 when none did.</summary>
        public ulong Invalidate()
        {
            var previous = HasValue ? _lobby : 0;
            _lobby = 0;
            _self = 0;
            _nonce = 0;
            return previous;
        }
    }
}
