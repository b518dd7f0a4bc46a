namespace MiscData
{
	/// <summary>
	/// A screen point as User32's GetCursorPos fills it.
	/// </summary>
	public struct Point
	{
		public int X, Y;
	}
}
