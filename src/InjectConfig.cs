/// <summary>
/// Holds settings whose field initializers supply the defaults: enabled, mode auto, interval 12,
/// newline skip.
/// </summary>
class InjectConfig
{
    public bool Enabled = true;
    public string Mode = "auto";
    public bool SwitchLayout = true;
    public int Interval = 12;
    public string Newline = "skip";
}
