namespace Lanvirio.Cores;

/// <summary>
/// The seven greater cores in ladder order; None for anything that is not one.
/// </summary>
public enum CoreTier
{
  None,
  L1,
  L2,
  L3,
  L4,
  L5,
  L6,
  L7
}

/// <summary>
/// How a crystal's glow pulses; a kind that sets none is steady.
/// </summary>
internal enum CoreMood
{
  Steady,
  Heartbeat,
  Breathing,
  Gutter,
  Surge,
  Fire,
  Aurora
}

/// <summary>
/// How a drawing inside the crystal moves.
/// </summary>
internal enum SkinWay
{
  Even,
  Creep,
  Spread,
  Shift,
  Night,
  Gather
}

/// <summary>
/// The picture a drawing shows.
/// </summary>
internal enum SkinPicture
{
  Clouds,
  Runs,
  Frost,
  Dots,
  Seam,
  Streams,
  Streams2,
  Plates,
  Rim,
  Curtain,
  Curtain2,
  Fringe
}
