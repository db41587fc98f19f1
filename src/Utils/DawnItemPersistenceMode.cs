/*
 * Declares three item persistence modes; PersistShip is the enum's default zero value.
 */
namespace TemporalStormWeather.Utils
{
    internal enum DawnItemPersistenceMode
    {
        PersistShip,
        Restore,
        StormShipSnapshot
    }
}
