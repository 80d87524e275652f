/*
 * Carries one weight reading (net, gross and tare values, a serial string, a timestamp and a unit)
 * to handlers of the WeightReaded delegate.
 */
using System;

namespace CylaLia.ProcessForce.WeightScaleBase
{
    /// <summary>
    /// Klasa ze zmiennymi zwracanymi deklaracji zdarzenia WeightEvent.
    /// </summary>
    public class WeightEvArgs:EventArgs
    {
        public double NetWeight { get; set; }
        public double GrossWeight { get; set; }
        public double TarWeight { get; set; }
        public string SerialNo { get; set; }

        public DateTime TimeSignature { get; set; }

        public string UoM { get; set; }

        public WeightEvArgs(double netWeight, double grossWeight, double tarWeight, string serialNo, DateTime date,string uoM)
        {
            NetWeight = netWeight;
            GrossWeight = grossWeight;
            TarWeight = tarWeight;
            SerialNo = serialNo;
            TimeSignature = date;
            UoM = uoM;
        }

        /// <summary>
        /// Only SerialNo is set, here holding the message text; the weights stay 0, TimeSignature
        /// stays DateTime.MinValue and UoM stays null.
        /// </summary>
        public WeightEvArgs(string message)
        {
            SerialNo = message;
        }

        /// <summary>
        /// Stamps the current local time, unlike the message constructor.
        /// </summary>
        public WeightEvArgs()
        {
            NetWeight = 0;
            GrossWeight = 0;
            TarWeight = 0;
            TimeSignature = DateTime.Now;
            SerialNo = "None";
            UoM = "g";
        }
    }
}
