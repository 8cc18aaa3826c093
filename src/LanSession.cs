namespace RoundsLanPhoton
{
    // The state machine behind the post-leave restore, kept free of the game, the
    // Photon stack and Unity.
    internal enum LanPhase
    {
        Idle,       // the game owns the settings, nothing of ours is active
        Dialling,   // accepted a LAN connect; waiting for the client to get its room
        InRoom      // the client answered with a room - redirecting front and back
    }

    internal enum LanWatch
    {
        None,
        Restore     // the client has been out of a room for longer than the grace
    }

    /// <summary>
    /// Holds state only. Callers feed it events and frame time; it never restores anything itself
    /// and only signals through RestorePending and Observe's result.
    /// </summary>
    internal sealed class LanSession
    {
        // How long the client may sit outside a room, and not connecting, before we
        // conclude it left.
        internal const float LeaveGraceSeconds = 8f;

        private float _outside;

        internal LanPhase Phase { get; private set; }
        internal string RoomName { get; private set; }
        internal bool RestorePending { get; private set; }
        internal int Failures { get; private set; }

        internal bool Redirecting { get { return Phase != LanPhase.Idle; } }

        // True when a new connect attempt may proceed, false while an earlier one is
        // still this session's business.
        internal bool BeginDial(string roomName)
        {
            // RoomName and the clock change even when the call returns false, so a refused dial
            // still replaces the stored room name.
            RoomName = roomName;
            _outside = 0f;
            if (Redirecting) return false;
            Phase = LanPhase.Dialling;
            return true;
        }

        internal void Opened(string roomName)
        {
            // A null or empty name keeps the one from BeginDial.
            if (!string.IsNullOrEmpty(roomName)) RoomName = roomName;
            Phase = LanPhase.InRoom;
            _outside = 0f;
            Failures = 0;
        }

        internal void Failed()
        {
            Phase = LanPhase.Idle;
            RestorePending = true;
            _outside = 0f;
            // Opened resets this count to 0, so it counts failures since the last successful room.
            Failures++;
        }

        internal void Left()
        {
            Phase = LanPhase.Idle;
            RestorePending = true;
            RoomName = null;
            _outside = 0f;
        }

        internal void Restored()
        {
            Phase = LanPhase.Idle;
            RestorePending = false;
            _outside = 0f;
        }

        // Only meaningful while in a room. `clientInRoom` or `clientConnecting` true
        // means the client has not left, and clears the clock.
        internal LanWatch Observe(float deltaSeconds, bool clientInRoom, bool clientConnecting)
        {
            if (Phase != LanPhase.InRoom) return LanWatch.None;
            if (clientInRoom || clientConnecting)
            {
                _outside = 0f;
                return LanWatch.None;
            }
            // Non-positive deltas are ignored. Example: with 0.5 s frames, the 16th frame outside
            // reaches 8 s and returns Restore.
            if (deltaSeconds > 0f) _outside += deltaSeconds;
            if (_outside < LeaveGraceSeconds) return LanWatch.None;
            // Phase stays InRoom here, so each later call outside a room returns Restore again and
            // adds to Failures until the caller moves the phase.
            Failures++;
            RestorePending = true;
            return LanWatch.Restore;
        }

        internal void Reset()
        {
            Phase = LanPhase.Idle;
            RoomName = null;
            RestorePending = false;
            Failures = 0;
            _outside = 0f;
        }
    }
}
