/*
 * Keeps a scrollable grid of cell views in which only the rows and columns inside the parent
 * viewport exist as objects, cloned from one template cell and reused as the view scrolls. Each
 * Update, CheckCells resizes the table to the row and column counts and works out the visible
 * range. Cells that fall outside that range are then moved to cells that have just come into view,
 * missing cells are cloned, and surplus cells are destroyed. Every placed cell is positioned, and
 * those marked invalid are reported through _onUpdate. Button and toggle presses inside cells are
 * reported through _onClick with the cell's current packed index.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class UTableView : UIBehaviour
{
	private RectTransform _table;
	private RectTransform _scroll;
	/// <summary>
	/// Packed indices whose cells must be reported through _onUpdate on the next Update; duplicates
	/// are harmless because reporting checks membership and the list is cleared afterwards.
	/// </summary>
	private List<int> _invalidates = new List<int>();
	/// <summary>
	/// Live cells keyed by packed index, which holds the column in the upper bits and the row in
	/// the low 16 bits.
	/// </summary>
	private Dictionary<int, RectTransform> _cells = new Dictionary<int, RectTransform>();

	[System.NonSerialized]
	public bool _initialized;

	[System.NonSerialized]
	public bool _updated;

	public RectTransform _cell;

	public int _rows;

	public int _cols;

	/// <summary>
	/// Largest row count seen since the last scan, so that shrinking _rows still makes the next
	/// scan reach and pool cells in rows past the new count.
	/// </summary>
	private int _lastRowMax;

	private int _lastColMax;

	[System.Serializable]
	public class UpdatedEvent : UnityEvent<int, GameObject>
	{
	}

	[System.Serializable]
	public class ClickedEvent : UnityEvent<int, Selectable>
	{
	}

	[System.Serializable]
	public class PointerEvent : UnityEvent<EventTriggerType, int>
	{
	}

	protected override void OnEnable() 
	{
		_table = GetComponent<RectTransform>();
		// The parent rect is used as the viewport size everywhere, so the table is expected to be
		// the content child of its scroll area.
		_scroll = transform.parent != null ? transform.parent.GetComponent<RectTransform>() : null;
	}

	public void Invalidate()
	{
		// Makes the next Update report every visible cell again, not only new or reused ones.
		_updated = false;
	}

	public void Invalidate(int row, int col)
	{
		_invalidates.Add(IndexOf(row, col));
	}

	/// <summary>
	/// Clearing _initialized makes the next Update destroy all clones and rebuild from the
	/// template.
	/// </summary>
	protected void Reset()
	{
		_initialized = false;
		_updated = false;
	}

	public int rowCount { 
		get { 
			// Starting at -1 makes an empty table return 0.
			int max = -1;
			foreach (int key in _cells.Keys) {
				if (max < RowOf(key))
					max = RowOf(key);
			}
			return max + 1;
		} 
	}

	public int colCount { 
		get { 
			int max = -1;
			foreach (int key in _cells.Keys) {
				if (max < ColumnOf(key))
					max = ColumnOf(key);
			}
			return max + 1;
		} 
	}

	public static int IndexOf(int row, int col) {
		// Example: row 3, col 2 packs to 2*65536+3 = 131075; RowOf gives back 3 and ColumnOf gives
		// back 2.
		return col << 16 | row;
	}

	public int IndexOf(RectTransform cell)
	{
		foreach (var pair in _cells) {
			if (pair.Value == cell)
				return pair.Key;
		}
		// A cell that is not found gives -1, which RowOf reads as 65535 and ColumnOf reads as -1.
		return -1;
	}

	public static int RowOf(int index) {
		return index & 0xffff;
	}

	public int RowOf(RectTransform cell) {
		return RowOf(IndexOf(cell));
	}

	public static int ColumnOf(int index) {
		return index >> 16;
	}

	public int ColumnOf(RectTransform cell) {
		return ColumnOf(IndexOf(cell));
	}

	public bool Contains(RectTransform cell)
	{
		return _cells.ContainsValue(cell);
	}

	public RectTransform GetCell(int index)
	{
		RectTransform cell;
		_cells.TryGetValue(index, out cell);
		return cell;
	}

	public RectTransform GetCell(int row, int col)
	{
		return GetCell(IndexOf(row, col));
	}

	private struct CellRange {
		public int _row0; public int _row1;
		public int _col0; public int _col1;

		public bool Contains(int row, int col) {
			return row >= _row0 && row < _row1 && col >= _col0 && col < _col1;
		}

		public override string ToString ()
		{
			return string.Concat("CellRange,(", _row0, ",", _col0, ")-(", _row1, ",", _col1, ")");
		}
	}

	private CellRange _visibleRange = new CellRange();

	/// <summary>
	/// Starting at -1 forces the first CheckCells to size the table.
	/// </summary>
	private int _lastRowCount = -1;
	private int _lastColCount = -1;

	public bool CheckCells()
	{
		// The table is sized only when the counts change, never smaller than the viewport, and the
		// scroll position is snapped to the top or left while the content fits.
		if (_lastRowCount != _rows || _lastColCount != _cols) {
			float rows = Mathf.Max(_rows * _cell.rect.height, _scroll.rect.height);
			float cols = Mathf.Max(_cols * _cell.rect.width, _scroll.rect.width);
			ScrollRect scrollView = _scroll.GetComponent<ScrollRect>();
			Vector2 position = Vector2.zero;
			if (scrollView != null) {
				position = scrollView.normalizedPosition;
				if (_table.rect.height <= _scroll.rect.height)
					position.y = 1.0f;
				if (_table.rect.width <= _scroll.rect.width)
					position.x = 0.0f;
			}
			// Subtracts the part of the size that the anchors already stretch; with anchors 0..1,
			// a viewport width of 400 and content of 1000, sizeDelta.x is 600 and the rect width
			// becomes 1000.
			_table.sizeDelta = new Vector2(
				cols - (_table.anchorMax.x - _table.anchorMin.x) * _scroll.rect.width,
				rows - (_table.anchorMax.y - _table.anchorMin.y) * _scroll.rect.height
			);
			if (scrollView != null) {
				if (_table.rect.height <= _scroll.rect.height)
					position.y = 1.0f;
				if (_table.rect.width <= _scroll.rect.width)
					position.x = 0.0f;
				scrollView.SetScrolledPosition(new Vector2(cols, rows), position);
			}
			_lastRowCount = _rows;
			if (_lastRowMax < _rows)
				_lastRowMax = _rows;
			_lastColCount = _cols;
			if (_lastColMax < _cols)
				_lastColMax = _cols;
		}
		CellRange set = new CellRange();
		if (_table != null && _scroll != null && _cell != null) {
			// The viewport's offset from the table's top-left corner, growing rightward in x and
			// downward in y.
			_cellOffset = new Vector2(
				_table.rect.width / 2 - _table.anchoredPosition.x - _scroll.rect.width * (_table.anchorMin.x + _table.anchorMax.x) / 2,
				_table.rect.height / 2 + _table.anchoredPosition.y - _scroll.rect.height * (2 - _table.anchorMax.y - _table.anchorMin.y) / 2
			);
			set._row0 = Mathf.FloorToInt(_cellOffset.y / _cell.rect.height);
			// Covers one extra row for a partly shown edge. Example: offset 250, cell height 100
			// and viewport 300 give rows 2 up to 6; with _rows 5, the range slides back to rows 1
			// up to 5.
			set._row1 = set._row0 + Mathf.CeilToInt(_scroll.rect.height / _cell.rect.height) + 1;
			if (set._row1 > _rows) {
				set._row0 = _rows - set._row1 + set._row0;
				set._row1 = _rows;
			}
			if (set._row0 < 0)
				set._row0 = 0;
			set._col0 = Mathf.FloorToInt(_cellOffset.x / _cell.rect.width);
			set._col1 = set._col0 + Mathf.CeilToInt(_scroll.rect.width / _cell.rect.width) + 1;
			if (set._col1 > _cols) {
				set._col0 = _cols - set._col1 + set._col0;
				set._col1 = _cols;
			}
			if (set._col0 < 0)
				set._col0 = 0;
		}
		// Returns true only when neither the range nor the cell size has changed, which tells
		// Update that no layout work is needed.
		if (_visibleRange.Equals(set)) {
			if (_cellSize.x == _cell.rect.width && _cellSize.y == _cell.rect.height) {
				return true;
			}
		}
		_visibleRange = set;
		_cellSize.Set(_cell.rect.width, _cell.rect.height);
		return false;
	}

	private Vector2 _cellOffset;

	private Vector2 _cellSize;

	private void ClearCells()
	{
		foreach (RectTransform cell in _cells.Values) {
			if (cell != _cell && cell != null)				
				DestroyImmediate(cell.gameObject);
		}
		_cells.Clear();
		_visibleRange = new CellRange();
	}

	private void Update ()
	{
		if (!_initialized)
			ClearCells();
		if (CheckCells() && _updated && _invalidates.Count <= 0)
			return;
		var pool = new List<RectTransform>();
		RectTransform pooled;
		var clones = new List<int>();
		// Y of the first visible row's center, counted downward from the top as negative values.
		var row0 = -(_visibleRange._row0 + 0.5f) * _cell.rect.height;
		float col0;
		// initialize least one cell.
		if (_cells.Count <= 0) {
			// tell a cell that its cell.
			if (_cell.GetComponent<UCellController>() == null)
				_cell.gameObject.AddComponent<UCellController>();
			ListenCellEvents(_cell);
			pool.Add(_cell);
			for (var row = _visibleRange._row0; row < _visibleRange._row1; row++) {
				for (var col = _visibleRange._col0; col < _visibleRange._col1; col++) {
					clones.Add(IndexOf(row, col));
				}
			}
		} else {
			if (_lastRowMax < _rows)
				_lastRowMax = _rows;
			if (_lastColMax < _cols)
				_lastColMax = _cols;
			// Scans all positions up to the larger of the old and new counts: cells out of range
			// are pooled, missing in-range cells are queued, and in-range cells are marked for
			// reporting when a full invalidate is pending.
			for (var row = 0; row < _lastRowMax; row++) {
				for (var col = 0; col < _lastColMax; col++) {
					var index = IndexOf(row, col);
					if (!_visibleRange.Contains(row, col)) {
						if (_cells.TryGetValue(index, out pooled)) {
							_cells.Remove(index);
							pool.Add(pooled);
						}
					} else if (!_cells.ContainsKey(index)) {
						// add clones.
						clones.Add(index);
					} else if (!_updated && !_invalidates.Contains(index)) {
						// update cell.
						_invalidates.Add(index);
					}
				}
			}
			_lastRowMax = _rows;
			_lastColMax = _cols;
		}
		// renew invisible cells as clones.
		var ok = 0;
		// Reuses pooled cells for newly visible indices and marks them, so their content is
		// reported for the new position.
		for (; ok < clones.Count && ok < pool.Count; ok++) {
			_cells[clones[ok]] = pool[ok];
			if (RowOf(clones[ok]) < _rows && ColumnOf(clones[ok]) < _cols
				&& !_invalidates.Contains(clones[ok])) {
				_invalidates.Add(clones[ok]);
			}
		}
		// instantiate lacks of cells.
		if (ok < clones.Count) {
			do {
				// Each clone is flagged _cloned and gets its own listeners.
				pooled = Instantiate(_cell);
				pooled.SetParent(_cell.parent, false);
				(pooled.GetComponent<UCellController>() ?? pooled.gameObject.AddComponent<UCellController>())._cloned = true;
				ListenCellEvents(pooled);
				_cells[clones[ok]] = pooled;
				if (RowOf(clones[ok]) < _rows && ColumnOf(clones[ok]) < _cols
					&& !_invalidates.Contains(clones[ok])) {
					_invalidates.Add(clones[ok]);
				}
			} while (++ok < clones.Count);
		}
		// destroy unused cells.
		for (; ok < pool.Count; ok++) {
			pooled = pool[ok];
			// The template is never destroyed: it takes over the top-left visible slot, and the
			// cell it replaces is destroyed in its place.
			if (pooled == _cell) {
				var index = IndexOf(_visibleRange._row0, _visibleRange._col0);
				_cells.TryGetValue(index, out pooled);
				_cells[index] = _cell;
				_invalidates.Add(index);
			}
			if (pooled != null)
				DestroyImmediate(pooled.gameObject);
		}
		// rearrange cells.
		for (var row = _visibleRange._row0; row < _visibleRange._row1; row++) {
			// With point anchors (width 0) this is (col0 + 0.5) * width, the column's center.
			col0 = (_visibleRange._col0 + (1 - _cell.anchorMax.x + _cell.anchorMin.x) / 2) * _cell.rect.width;
			for (var col = _visibleRange._col0; col < _visibleRange._col1; col++) {
				ok = IndexOf(row, col);
				pooled = _cells[ok];
				pooled.anchoredPosition = new Vector2(col0, row0);
				pooled.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _cell.rect.height);
				pooled.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _cell.rect.width);
				// Only cells marked invalid are reported; the others are only repositioned.
				if (_onUpdate != null && _invalidates.Contains(ok)) {
					_onUpdate.Invoke(ok, pooled.gameObject);
				}
				col0 += _cell.rect.width;
			}
			row0 -= _cell.rect.height;
		}
		_invalidates.Clear();
		_initialized = true;
		_updated = true;
	}

	private void ListenCellEvents(RectTransform cell)
	{
		var selectables = cell.GetComponentsInChildren<Selectable>();
		foreach (var selectable in selectables) {
			if (selectable is Button) {
				var button = (Button)selectable;
				if (button.onClick == null)
					button.onClick = new Button.ButtonClickedEvent();
				button.onClick.RemoveAllListeners();
				// Existing listeners are replaced, so a reused cell never fires twice; any toggle
				// value change counts as a click.
				button.onClick.AddListener(() => OnClickCell(cell, button));
			} else if (selectable is Toggle) {
				var toggle = (Toggle)selectable;
				if (toggle.onValueChanged == null)
					toggle.onValueChanged = new Toggle.ToggleEvent();
				toggle.onValueChanged.RemoveAllListeners();
				toggle.onValueChanged.AddListener((value) => OnClickCell(cell, toggle));
			}
		}
	}

	private void OnClickCell(RectTransform cell, Selectable selectable)
	{
		// The index is looked up when the click happens, so a reused cell reports its current
		// position.
		_onClick.Invoke(IndexOf(cell), selectable);
	}

	public UpdatedEvent _onUpdate;

	public ClickedEvent _onClick;

	public PointerEvent _onPointer;
}
