/*
 * Holds one complaint about a car: its id, the car's name and a list of reason codes.
 */
using System.Collections.Generic;

using SimpleJson;

public class Complaint {
	public int id;
	public List<int> reason;
	public string CarName;

	public Complaint(int id, string CarName, List<int> reason) {
		this.id = id;
		this.reason = reason;
		this.CarName = CarName;
	}

}
