namespace WelbeNo.Core;

// Detects the H.264 decoder wedge: after a few concealed (error-flagged) IDR frames
// the decoder stops producing pictures. Once N consecutive decode attempts produce
// no frame we signal a session restart.
public sealed class DecoderWedgeDetector
{
    private readonly int _threshold;
    private int _concealedStreak;

    public DecoderWedgeDetector(int consecutiveConcealedThreshold = 8)
    {
        // A threshold of zero or less would fire on the very first failure or never make sense, so
        // it is rejected up front.
        if (consecutiveConcealedThreshold < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(consecutiveConcealedThreshold));
        }

        _threshold = consecutiveConcealedThreshold;
    }

    // Feed the outcome of one decode attempt. Returns true when the caller should
    // restart the project session (decoder wedge). producedFrame=false signals a
    // NOT_READY / unproducible frame; only those count toward the streak.
    public bool Observe(bool producedFrame)
    {
        if (producedFrame)
        {
            _concealedStreak = 0;
            return false;
        }

        // The pre-increment makes the threshold-th consecutive failure the one that fires: with
        // the default 8, calls seven and below return false and the eighth returns true.
        if (++_concealedStreak < _threshold)
        {
            return false;
        }

        // The streak clears on firing, so a wedge that persists signals again only after another
        // full run of failures rather than on every later call.
        _concealedStreak = 0;
        return true;
    }

    public void Reset() => _concealedStreak = 0;
}
