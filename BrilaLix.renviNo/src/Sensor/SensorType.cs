/*
 * Numbers four sensor kinds 0–3; MAX_SENSORS equals their count.
 */
namespace BrilaLix.renviNo.Sensor
{
    public enum SensorType
    {
        ACCELEROMETER=0,
        GYROSCOPE=1,
        MEGNETOFIELD=2,
        ORIENTATION=3,
        MAX_SENSORS=4
    };
}
