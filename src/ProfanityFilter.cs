using UnityEngine;
using System.Collections.Generic;

public class ProfanityFilter : MonoBehaviour
{
	public List<TextAsset> source = new List<TextAsset>();

	private List<string> bannedWords = new List<string> ();
	private List<int> filteredPoints = new List<int> (64);
	public static ProfanityFilter Instance = null;

	public void Awake()
	{
		// Only the first instance registers and loads the word lists. Later instances keep empty
		// lists.
		if (ProfanityFilter.Instance == null)
		{
			ProfanityFilter.Instance = this;
			Init ();
		}
	}

	private void Init()
	{
		// Entries may be split by line breaks, slashes or full-width separators. Blank pieces end
		// up dropped by the length rule below.
		char[] delimChars = new char[]{ '\n', '\r', '/', '、', '：' };

		for (int i = 0; i < source.Count; ++i)
		{
			string[] words = source [i].text.Split (delimChars);
			for (int j = 0; j < words.Length; ++j)
			{
				string word = words [j];
				word = word.Trim ();
				//ignore small words since they may break esp. english words inside other words (like the word 'ASS' inside the word 'grass')
				if (word.Length > 2 || word == "卐" || word == "卍") 
				{
					// Stored lowercase, which is why Filter compares against a lowercased copy.
					bannedWords.Add (word.ToLower ());
				}
			}
		}

		Debug.Log ("profanity filter words: " + bannedWords.Count);
	}

	void Start()
	{
		
	}

	void Update()
	{
		
	}

	/// <summary>
	/// Checks every banned word and inserts asterix
	/// </summary>
	/// <returns>The filtered message.</returns>
	/// <param name="text">Text.</param>
	public string Filter(string text)
	{
		filteredPoints.Clear ();
		for (int i = 0; i < bannedWords.Count; ++i)
		{
			// Matches run on a lowercased copy and only positions are recorded. Those positions
			// are then starred in the original text, so other characters keep their case. This
			// relies on ToLower not changing the length.
			string tmp = text.ToLower ();
			int loops = 0;
			while (tmp.Contains (bannedWords [i]))
			{
				int pos = tmp.IndexOf (bannedWords [i]);
				tmp = tmp.Remove (pos, bannedWords [i].Length).Insert (pos, new string ('*', bannedWords [i].Length));
				for (int j = 0; j < bannedWords [i].Length; ++j)
				{
					filteredPoints.Add (pos + j);
				}
				++loops;	//to avoid freezes!
				// Caps masking at 11 occurrences of one word per message.
				if (loops > 10) break;
			}
		}

		for (int i = 0; i < filteredPoints.Count; ++i)
		{
			text = text.Remove (filteredPoints [i], 1);
			text = text.Insert (filteredPoints [i], "*");
		}

		return text;
	}
		
	/// <summary>
	/// The text is lowercased, as in Filter, before it is compared with the lowercase list. With
	/// no words loaded this always returns true.
	/// </summary>
	public bool IsAcceptable (string text)
	{
		bool isClean = true;
		text = text.ToLower ();
		for (int i = 0; i < bannedWords.Count; ++i)
		{
			if (text.Contains (bannedWords [i]))
			{
				isClean = false;
				break;
			}
		}
		return isClean;
	}
}
