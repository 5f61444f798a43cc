/*
 * Fixed display strings for kinds of serial boards, grouped by vendor.
 */
namespace Microsoft.DataStreamer.Data
{
    /// <summary>
    /// Each vendor has named models plus a Generic entry, and Unknown is a further string of its
    /// own. Code that compares against these constants needs the exact spelling and case of the
    /// value text, not of the constant's name.
    /// </summary>
    internal class SerialDeviceType
    {
        internal const string AppService = "AppService";
        internal const string AdafruitCircuitPlayground = "Adafruit Circuit Playground";
        internal const string AdafruitTrinket = "Adafruit Trinket";
        internal const string AdafruitGeneric = "Adafruit Device";
        internal const string Arduino101 = "Arduino 101";
        internal const string ArduinoDue = "Arduino Due";
        internal const string ArduinoLeonardo = "Arduino Leonardo";
        internal const string ArduinoMega2560 = "Arduino MEGA 2560";
        internal const string ArduinoMicro = "Arduino Micro";
        internal const string ArduinoNanoR3 = "Arduino Nano R3";
        internal const string ArduinoPrimo = "Arduino Primo";
        internal const string ArduinoUno = "Arduino Uno";
        internal const string ArduinoGeneric = "Arduino Device";
        internal const string BBCMicroBit = "BBC micro:bit";
        internal const string SparkFunRedBoard = "SparkFun RedBoard";
        internal const string SparkFunGeneric = "SparkFun Device";
        internal const string Unknown = "Unknown";
    }
}
