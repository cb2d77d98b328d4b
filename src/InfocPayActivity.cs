/*
 * Holds the pay activity's report codes on top of InfocActivity, grouped as entrances, page
 * actions and statuses. Each group counts from 101, so the same number appears in several groups
 * and only the field name tells them apart.
 */
using System;

public class InfocPayActivity : InfocActivity
{
	// entrance
	public const int Entrance_HomeIcon			= 101;
	public const int Entrance_AutomaticDisplay	= 102;
	public const int Entrance_GarageView		= 103;
	// Action
	public const int ActivityPageAction_PageDisplay = 101;
	public const int ActivityPageAction_ButtonRecharge = 102;
	public const int ActivityPageAction_ButtonLater = 103;
	public const int ActivityPageAction_ButtonReward = 104;
	public const int ActivityPageAction_ButtonPay = 105;
	// Status
	public const int ActivityStatus_ReceiveSuccess = 101;
	public const int ActivityStatus_ReceiveFaile = 102;
	public const int ActivityStatus_NoEligibility = 103;
	public const int ActivityStatus_ActivityFailure = 104;
	public const int ActivityStatus_VersionIsNotCorrect = 105;
	
	public InfocPayActivity() : base()
    {
		
    }
	
}
