/*
 * Lists the two glyphs ChromeButton draws for the title bar.
 */
namespace Welraro.ProjectorTool
{
    internal enum ChromeGlyph
    {
        Minimize,
        Close
    }
}
