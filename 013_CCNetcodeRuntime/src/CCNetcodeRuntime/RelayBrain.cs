using System;

namespace CCNetcodeRuntime
{
    public enum RelayAct { Wait, Promote, Planned, Cold, RebuildStandby, Widen, NetDown }

    public sealed class RelayDecision
    {
        public readonly RelayAct Act;
        public readonly string Why;
        public readonly bool PenalizePrimary;

        public RelayDecision(RelayAct act, string why, bool penalizePrimary)
        {
            Act = act;
            Why = why;
            PenalizePrimary = penalizePrimary;
        }
    }

    // What a channel's watch says, for Relay.cs: a snapshot taken under the net's lock.
    public sealed class ChanView
    {
        public string Id;
        public bool Open, Standby, ExpectSession;
        public long ConnectedForMs, SinceLastPongMs;
        public int PongsSeen, Sent3, Answered3;
        public Pong Last;
    }

    // The planner's rules, pure: channel views and times in, a decision out.
    //  * A primary is dead when it never answered past the grace, fell silent
    //    longer than DeadMs, lost its last three pings, says its upstream is
    //    down, or lost the session it should hold.
    //  * A dead primary is replaced by a healthy standby (Promote); a draining
    //    one is handed over on plan (Planned). With no standby it is given the
    //    grace, with the other relays probed meanwhile (Widen), then the link is
    //    rebuilt from cold, unless every relay says the upstream is down (NetDown).
    //  * A standby that stops answering is rebuilt; a new standby waits out the
    //    grace after a connect or promotion and a backoff after each try.
    public sealed class RelayBrain
    {
        public RelayTune Tune = new RelayTune();

        private readonly Random _rng;
        private long _deadSince, _triedAt = long.MinValue / 2, _promotedAt = long.MinValue / 2, _standbyWait;
        private bool _widened, _pingStandby;

        public RelayBrain(Random rng)
        {
            _rng = rng;
        }

        public string DeadReason(ChanView v, long now)
        {
            if (v == null) return null;
            long grace = Tune.GraceS * 1000L;
            if (v.PongsSeen == 0) return v.ConnectedForMs > grace ? "no_pong" : null;
            long silent = v.Standby ? Math.Max(Tune.DeadMs, 3L * Tune.CtlStandbyMs) : Tune.DeadMs;
            if (v.SinceLastPongMs > silent) return "silent " + v.SinceLastPongMs + " ms";
            if (v.Sent3 >= 3 && v.Answered3 == 0) return "three pings lost";
            if (v.Last != null && !v.Last.UpstreamOk) return "upstream down";
            if (v.ExpectSession && v.Last != null && !v.Last.SessionKnown && v.ConnectedForMs > grace) return "session lost";
            return null;
        }

        public RelayDecision Decide(long now, ChanView primary, ChanView standby, bool linkUp, bool othersUpstreamDown)
        {
            if (!linkUp) { _deadSince = 0; return new RelayDecision(RelayAct.Wait, "link down", false); }
            string dead = DeadReason(primary, now);
            bool standbyOk = standby != null && standby.PongsSeen > 0 && DeadReason(standby, now) == null;
            if (dead == null)
            {
                _deadSince = 0;
                _widened = false;
                if (standby != null && !Tune.Standby) return new RelayDecision(RelayAct.RebuildStandby, "standby off", false);
                string standbyDead = DeadReason(standby, now);
                if (standbyDead != null) return new RelayDecision(RelayAct.RebuildStandby, standbyDead, false);
                if (standbyOk && primary.Last != null && primary.Last.Draining) return new RelayDecision(RelayAct.Planned, "primary draining", false);
                return new RelayDecision(RelayAct.Wait, "healthy", false);
            }
            if (_deadSince == 0) _deadSince = now;
            bool upstream = dead == "upstream down";
            if (standbyOk && standby.Last != null && standby.Last.UpstreamOk) return new RelayDecision(RelayAct.Promote, dead, !upstream);
            if (standby != null && !standbyOk) _pingStandby = true;
            if (upstream && othersUpstreamDown) return new RelayDecision(RelayAct.NetDown, "every relay says the upstream is down", false);
            if (now - _deadSince < Tune.GraceS * 1000L)
            {
                if (standby == null && !_widened) { _widened = true; return new RelayDecision(RelayAct.Widen, dead, false); }
                return new RelayDecision(RelayAct.Wait, dead, false);
            }
            return new RelayDecision(RelayAct.Cold, dead, true);
        }

        public bool TakeStandbyPingRequest()
        {
            bool asked = _pingStandby;
            _pingStandby = false;
            return asked;
        }

        public bool MayOpenStandby(long now, long connectedForMs, bool seqCapable)
        {
            long grace = Tune.GraceS * 1000L;
            return Tune.Standby && seqCapable && connectedForMs >= grace && now - _promotedAt >= grace && now - _triedAt >= _standbyWait;
        }

        // Each try waits a little longer before the next, with some spread.
        public void NoteStandbyTry(long now)
        {
            _triedAt = now;
            _standbyWait = Math.Min(60000L, Math.Max(2000L, _standbyWait * 2)) + _rng.Next(0, 500);
        }

        public void NotePromoted(long now)
        {
            _promotedAt = now;
            _standbyWait = 0;
            _deadSince = 0;
        }
    }
}
