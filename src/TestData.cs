using UnityEngine;

public class TestData {

	public float       elapsedTime;	// How Long since Set/Reset was called (Time.realtimeSinceStartup)                          
	public float       eventTime;	// How much of that time was spent doing scripty things	

	/// <summary>
	/// Stores both timings exactly as given.
	/// </summary>
	public TestData(float newElapsedTime, float newEventTime)
	{
		elapsedTime = newElapsedTime;
		eventTime = newEventTime;
	}
}
