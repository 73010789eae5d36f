namespace Perimetro.Gameplay
{
    /// <summary>
    /// Shape materials. Each name is the asset Shapes.Material loads from Resources "Materials/&lt;name&gt;".
    /// </summary>
    public enum Tint
    {
        Shape,
        Danger,
        Reward,
        Dim,
        Back,
    }
}
