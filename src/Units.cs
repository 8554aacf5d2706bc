namespace harmonizer_mobile;
/// <summary>
/// Conversion factors: multiply a value in the first unit by the constant to get the second.
/// </summary>
public class Units
{
    public const double mmToInches = 1.0 / 25.4; 		    //25.4mm per inch
    public const double InchesTomm = 25.4;
    public const double mToInches = 1000.0 / 25.4; 		    //25.4mm per inch
    /// <summary>
    /// 1 m is 39.37 in, divided by 12 gives 3.2808 ft.
    /// </summary>
    public const double mToft = 1000.0 / 25.4 / 12;		    //25.4mm per inch, 12 inches per foot
    public const double InchesTom = 25.4 / 1000.0;
    public const double ftTom = 25.4 * 12 / 1000.0;

    public const double Npermm2Topsi = 145.0378;		    // 145.0378 psi per N/mm^2
    public const double psiToNpermm2 = 1.0 / 145.0378;

    /// <summary>
    /// 1 N·m is 8.85075 lbf·in; divided by 12 in/ft that gives 0.737562 ft·lbf.
    /// </summary>
    public const double NmToftlbf = 0.737562;	            // 8.85075 lbf*in/N*m * 12in/ft
    public const double ftlbfToNm = 1 / 0.737562;
    public const double NTolbf = 0.224809;
    public const double lbfToN = 1.0 / 0.224809;

    public const double kWTohp = 1.34048;		            // hp/kW
    public const double hpTokW = 1.0/1.34048;		            // hp/kW

    public const double lbmTokg = 0.4536;
    public const double kgTolbm = 1.0 / 0.4536;
    public const double mpers2ToG = 1 / 9.80665;

    public const double WpermKToBTUperhftF = 0.57782;	    //W/m*K to BTU/hr*ft*F
}
