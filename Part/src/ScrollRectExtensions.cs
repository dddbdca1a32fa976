using UnityEngine;
using UnityEngine.UI;

public static class ScrollRectExtensions
{
	/// <summary>
	/// Places the content at a normalized position for a content size given now, as setting
	/// normalizedPosition does, without waiting for the content's size to be laid out again. The
	/// content's pivot is taken at its centre.
	/// </summary>
	public static void SetScrolledPosition(this ScrollRect scrollRect, Vector2 contentSize, Vector2 position)
	{
		RectTransform content = scrollRect.content;
		Rect view = ((RectTransform)scrollRect.transform).rect;
		content.anchoredPosition = new Vector2(
			contentSize.x / 2 - position.x * (contentSize.x - view.width) - view.width * (content.anchorMin.x + content.anchorMax.x) / 2,
			contentSize.y / 2 - position.y * (contentSize.y - view.height) - view.height * (content.anchorMin.y + content.anchorMax.y) / 2
		);
	}
}
