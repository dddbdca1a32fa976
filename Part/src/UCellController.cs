using UnityEngine;

/// <summary>
/// Marks a table cell. UTableView sets _cloned on the cells that it instantiates from its template.
/// </summary>
public class UCellController : MonoBehaviour
{
	[System.NonSerialized]
	public bool _cloned;
}
