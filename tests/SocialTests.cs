using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Profile screen, friends, complaints and the login checks (jobs B10-B13).</summary>
public class SocialTests : ServerTest
{
    /// <summary>A scene object whose inspector fields are set before it wakes.</summary>
    private static T Scene<T>(string name, Action<T> inspector) where T : Component
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        inspector(component);
        go.SetActive(true);
        return component;
    }

    [Theory]
    [InlineData("You BASTARD!", "You *******!")]
    [InlineData("shit, more shit", "****, more ****")]
    [InlineData("grass is green", "grass is green")]
    public void ProfanityFilterStarsBannedWordsInAnyCase(string text, string filtered)
    {
        ProfanityFilter filter = Scene<ProfanityFilter>("Chat", f => f.source.Add(Resources.Load<TextAsset>("profanity")));

        Assert.Equal(filtered, filter.Filter(text));
        Assert.Equal(text == filtered, filter.IsAcceptable(text.ToLower()));
    }

    [Fact]
    public void NameTagShowsTheNameAndCrownsAndFadesAsOne()
    {
        Sprite crown = Resources.Load<Sprite>("crown");
        PlayerNameController tag = Scene<PlayerNameController>("Car", c =>
        {
            c.root = new GameObject("NameRoot").transform;
            c.playerName = c.root.gameObject.AddComponent<TextMesh>();
            c.crownSprite = crown;
        });

        tag.UpdateInfo("Rival", null);
        tag.AddIcons(null, 3);
        tag.SetAlpha(0.4f);

        SpriteRenderer[] icons = tag.root.GetComponentsInChildren<SpriteRenderer>();
        Assert.Equal("Rival", tag.playerName.text);
        Assert.Equal(new[] { -2.3f, 0f, 2.3f }, icons.Select(i => (float)Math.Round(i.transform.localPosition.x, 3)));
        Assert.All(icons, i => { Assert.Same(crown, i.sprite); Assert.Equal(0.4f, i.color.a); });
        Assert.Equal(0.4f, tag.playerName.color.a);
        tag.SetActive(false);
        Assert.False(tag.root.gameObject.activeSelf);
    }
}
