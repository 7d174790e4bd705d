/*
 * Gives each of the four positions its own class and style, renders a one-item table, and parses
 * it as XML. It checks that each element carries only its own position's attributes and that cell
 * text is encoded.
 */
using System.Xml.Linq;
using SAPATCApiInvoke;
using Xunit;

public class EnumerableExtensionTests
{
    [Fact]
    public void EachStyleGoesOnTheElementsOfItsOwnPositionOnly()
    {
        var styles = Enum.GetValues<EnumerableExtension.CustomTableStylePosition>().Select(position => new EnumerableExtension.CustomTableStyle
        {
            CustomTableStylePosition = position,
            ClassNameList = new List<string> { "class-" + position.ToString().ToLower() },
            InlineStyleValueList = new Dictionary<string, string> { { "style-" + position.ToString().ToLower(), "1" } }
        }).ToList();

        var table = XElement.Parse(new[] { "a<b" }.ToHtmlTable(new List<string> { "header" }, styles, value => value));

        Assert.Equal(new[] { "table", "tr", "th", "tr", "td" }, table.DescendantsAndSelf().Select(element => element.Name.LocalName));
        foreach (var element in table.DescendantsAndSelf())
        {
            Assert.Equal("class-" + element.Name, (string)element.Attribute("class"));
            Assert.Equal("style-" + element.Name + ": 1;", (string)element.Attribute("style"));
        }
        // Unencoded, a<b would make XElement.Parse fail; the parsed value decodes back to the
        // original text.
        Assert.Equal("a<b", table.Descendants("td").Single().Value);
    }
}
