/*
 * Keeps only the newest Limit values and drops the oldest. The float version averages those kept.
 */
using System.Collections.Generic;
using System.Linq;

public class FixedSizedQueue<T>
{
	protected Queue<T> q = new Queue<T>();
	public int Limit = 5;

	public void Enqueue(T obj)
	{
		q.Enqueue(obj);
		if (q.Count > Limit)
		{
			q.Dequeue();
		}
	}
}

public class FixedFloatQueue : FixedSizedQueue<float>
{
	public float Average()
	{
		return q.Average();
	}
}
