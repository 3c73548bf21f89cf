/*
 * Station enums: suspension reason, talk or music format, and live stage.
 */
namespace Tuner.Models;

public enum SuspensionClass { Unknown = 0, NonPayment = 1, Voluntary = 2, Conduct = 3, Legal = 4 }
public enum StationFormat { Talk, Music }

public enum StationLiveStage
{
    Unknown = 0, Live = 1, DeadAir = 2, Interrupted = 3, OffAir = 4
}
