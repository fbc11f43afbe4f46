/*
 * Plain data structs for avatar looks and drawing options, a byte buffer kept with its width and
 * height, and a path-drawing interface; none of these types hold behavior.
 */
using UnityEngine;

namespace EVTATRO.Client.UI;

public struct AvatarAppearance
{
    public bool Female;
    public int Skin;
    public int Eyes;
    public int HairColor;
    public int HairStyle;
    public AvatarLook Look;
    public bool Small;
}

public struct AvatarSpec
{
    public bool Female;
    public int Skin;
    public int Eyes;
    public int HairStyle;
    public int HairColor;
    public int HeightCm;
    public int WeightKg;
    public bool Ball;
    public bool Hud;
    public float Pop;
    public bool Blink;
    public AvatarLook Look;
}

public struct Decoded
{
    public byte[] Rgba;
    public int W;
    public int H;
}

public interface IVectorCanvas
{
    void Begin();
    void Move(Vector2 p);
    void Line(Vector2 p);
    /// <summary>
    /// Quadratic curve from the current point to end, bent by a single control point; Cubic below
    /// takes two.
    /// </summary>
    void Quad(Vector2 control, Vector2 end);
    void Cubic(Vector2 c1, Vector2 c2, Vector2 end);
    void Close();
    void Fill(Color c);
    void Stroke(Color c, float width);
}
