/*
 * Names the operator tokens of PDF content streams as string constants. They are grouped into text
 * state, text positioning and showing, path building and painting, images and transforms, colour,
 * graphics-state save and restore, clipping, and compatibility sections.
 */
namespace Scriptorium
{
    /// <summary>
    /// Because they are const, the tokens are compile-time values and can serve as case labels when
    /// matching an operator read from a stream.
    /// </summary>
    static class PdfOperator
    {
        /// <summary>
        /// Matching must be case-sensitive, because several tokens differ only by case: S and s, f
        /// and F, b and B, sc and SC, rg and RG. The ' and " entries are one-character operators,
        /// escaped for C#.
        /// </summary>
        public const string
	       SetTextCharSpace = "Tc",
	       SetTextWordSpace = "Tw",
	       SetTextScale = "Tz",
	       SetTextLeading = "TL",
	       SetTextFont = "Tf",
	       SetTextRise = "Ts",
	       SetTextRender = "Tr",

	       BeginText = "BT",
	       EndText = "ET",
	       SetTextMatrix = "Tm",
	       MoveToNextLineWithOffset = "Td",
	       MoveToNextLineWithOffsetAndLeading = "TD",
	       MoveToNextLine = "T*",
	       ShowManyTextStrings = "TJ",
	       ShowTextString = "Tj",
	       MoveToNextLineAndShowTextString = "\'",
	       MoveToNextLineAndShowTextStringWithSpacing = "\"",

	       PathMoveToPoint = "m",
	       PathAddStraightLine = "l",
	       PathAddCubicBezierCurveUsingGivenPoint = "c",
	       PathAddCubicBezierCurveUsingCurrentPoint = "v",
	       PathAddCubicBezierCurveFromCurrentPointWithEndControl = "y",
	       PathCloseCurrentSubpath = "h",
	       PathAddRectangle = "re",
	       StrokePath = "S",
	       CloseAndStrokePath = "s",
	       FillPathWithNonZeroWindingRule = "f",
	       FillPathWithNonZeroWindingRuleOld = "F",
	       FillPathWithEvenOddRule = "f*",
	       FillAndStrokePathWithNonZeroWindingRule = "B",
	       FillAndStrokePathWithEvenOddRule = "B*",
	       CloseAndFillAndStrokePathWithNonZeroWindingRule = "b",
	       CloseAndFillAndStrokePathWithEvenOddRule = "b*",
	       ClosePathWithoutDrawing = "n",

	       Image = "Do",
	       ChangeTransformationMatrix = "cm",

	       FillRGBColor1 = "sc",
	       FillRGBColor2 = "scn",
	       FillRGBColor3 = "rg",
	       FillGrayColor = "g",
	       StrokeRGBColor1 = "SC",
	       StrokeRGBColor2 = "SCN",
	       StrokeRGBColor3 = "RG",
	       StrokeGrayColor = "G",

	       Pop = "Q",
	       Push = "q",

	       Clip1 = "W",
	       Clip2 = "W*",

	       BeginExtensibility = "BX",
	       EndExtensibility = "EX";
    }
}
