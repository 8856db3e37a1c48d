/*
 * Holds a bookshelf's header image and its placement rectangle, its canvas image and size, and an
 * array of slot rectangles.
 */
namespace Scriptorium
{
	internal class Bookshelf
	{
		internal string HeaderImage;
		internal int HeaderLeft;
		internal int HeaderTop;
		internal int HeaderWidth;
		internal int HeaderHeight;
		internal string CanvasImage;
		internal int CanvasWidth;
		internal int CanvasHeight;
		internal SRectangle[] Slots;
	}
}
