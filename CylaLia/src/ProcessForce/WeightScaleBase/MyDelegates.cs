using System;

namespace CylaLia.ProcessForce.WeightScaleBase
{
    /// <summary>
    /// Delegate for loging.
    /// </summary>
    /// <param name="text"></param>
    public delegate void Log(string text);


    /// <summary>
    /// Delegata for weight reading.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="arg"></param>
    public delegate void WeightReaded(object sender, WeightEvArgs arg);

}
