/*
 * Declares six background colours and twenty volume colour presets as plain enums whose values
 * follow declaration order.
 */
namespace SeldeTia.Properties
{
    public enum BackgroundColour
    {
        Black,
        White,
        Grey,
        Red,
        Green,
        Purple
    }

    public enum VolumeColourPresets
    {
        Grey,
        Red,
        Kindlmann,
        Extended_Kindlmann,
        Smooth_Cool_Warm,
        Bent_Cool_Warm,
        Viridis,
        Plasma,
        Black_Body,
        Inferno,
        LowerGrey,
        LowerRed,
        /// <summary>
        /// Each Lower member repeats one of the first ten names in the same order, so the Lower
        /// value is ten higher than its base; LowerGrey is 10 against Grey's 0.
        /// </summary>
        LowerKindlmann,
        LowerExtended_Kindlmann,
        LowerSmooth_Cool_Warm,
        LowerBent_Cool_Warm,
        LowerViridis,
        LowerPlasma,
        LowerBlack_Body,
        LowerInferno
    }
}
