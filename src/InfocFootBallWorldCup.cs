/*
 * Holds the football event's report codes on top of InfocActivity. Entrances, page actions and
 * statuses each count from 301, which keeps them apart from the 100-series used by
 * InfocPayActivity.
 */
using System;

public class InfocFootBallWorldCup : InfocActivity
{
	// entrance
	public const int Entrance_HomeIcon			= 301;
	public const int Entrance_AutomaticDisplay	= 302;
	// Action
	public const int ActivityPageAction_PageDisplay = 301;
	public const int ActivityPageAction_ButtonPay = 302;
	public const int ActivityPageAction_Preview = 303;
	public const int ActivityPageAction_ButtonPayGarage = 304;
	// Status
	public const int ActivityStatus_ReceiveSuccess = 301;
	public const int ActivityStatus_ReceiveFaile = 302;

	public InfocFootBallWorldCup() : base()
    {

    }

}
