namespace ZenviVel.Audio;

/// <summary>Chooses the DPDFNet model: fixed in Quality and Efficient, from measured load and battery saver in Auto.</summary>
internal sealed class PerformanceController
{
    string mode = "auto";
    double load;
    bool overloaded, automatic;

    public bool Efficient => mode == "efficient" || mode == "auto" && automatic;

    public void Update(string mode, double load, bool measured, bool lowPower)
    {
        this.mode = mode;
        if (mode != "auto" || !measured) return;
        this.load += (Math.Min(load, 2) - this.load) / 100;
        overloaded |= this.load > 0.8;
        automatic = overloaded || lowPower;
    }
}
