using UnityEngine;
using UnityEngine.UI;

public class ServerIpDebug : MonoBehaviour {

	public InputField IpAddress;
    public Text ErrorMessage;
	private bool changed = false;

    public void OnIpButton(GameObject button)
    {
        // Copies the label of the pressed preset button into the field.
        IpAddress.text = button.GetComponentInChildren<Text>().text;
        changed = true;
    }

	public void OnOkButton()
	{
		// Without a change, the panel closes at once. Otherwise the new URL is applied before
		// login, and the panel closes only if login succeeds. A failed login leaves the URL
		// applied.
		if (changed || IpAddress.text != Backend.Instance.ServerUrl)
		{
            ErrorMessage.text = "checking...";
			Backend.Instance.ServerUrl = IpAddress.text;
			// A real login (/newlogin), so the entered server itself answers.
			AccountHelper.OnRealLogin = true;
			StartupHelper.Instance.BackendLogin(delegate(bool success)
				{
                    if (success)
                    {
                        AccountHelper.OnRealLogin = false;
                        // Under GameConfig.DevelopOption the next start resolves this address's host and puts
                        // its IP into Backend's own ServerUrl (scheme and port stay Backend's).
                        SystemSafety.SetValue<string>("DIY_SERVER_IP", IpAddress.text);
                        Destroy(this.gameObject);
                    }
                    else
                    {
						ErrorMessage.text = "invalid server";
                    }
				}, false);
		}
		else
		{
			Destroy(this.gameObject);
		}
	}
}
