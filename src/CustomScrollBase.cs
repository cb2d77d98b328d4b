using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A scrolling list of itemPrefab rows under content. Rows are recycled: ClearScrollData hides them
/// and SetScrollData reuses a hidden one (or makes a new one) for each value.
/// </summary>
public class CustomScrollBase : MonoBehaviour
{
    public CustomScrollItem itemPrefab;
    public Transform content;

    protected readonly List<CustomScrollItem> _items = new List<CustomScrollItem>();
    private readonly List<CustomScrollItem> _pool = new List<CustomScrollItem>();

    private Transform Content { get { return content != null ? content : transform; } }

    public virtual void ClearScrollData()
    {
        foreach (var item in _items)
        {
            item.gameObject.SetActive(false);
            _pool.Add(item);
        }
        _items.Clear();
    }

    /// <summary>Adds a row at the end of the list showing data.</summary>
    public virtual void SetScrollData(object data)
    {
        CustomScrollItem item;
        if (_pool.Count > 0)
        {
            item = _pool[_pool.Count - 1];
            _pool.RemoveAt(_pool.Count - 1);
        }
        else
        {
            item = Instantiate(itemPrefab, Content, false);
        }
        item.transform.SetAsLastSibling();
        item.gameObject.SetActive(true);
        _items.Add(item);
        item.SetData(data);
    }

    /// <summary>Scrolls the content so the row at index is at the top (index 0: back to the start).</summary>
    public void SetFirstItem(int index)
    {
        Vector3 position = Content.localPosition;
        position.y = (index > 0 && index < _items.Count) ? -_items[index].transform.localPosition.y : 0f;
        Content.localPosition = position;
    }
}
