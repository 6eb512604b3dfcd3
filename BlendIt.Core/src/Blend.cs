/*
 * Names the eighteen blend modes; declaration order fixes each value's number.
 */
namespace BlendIt.Core;
public enum Blend{Normal,Darken,Multiply,ColorBurn,Lighten,Screen,Additive,Average,ColorDodge,Overlay,SoftLight,HardLight,Difference,Exclusion,Hue,Saturation,Color,Luminosity}
