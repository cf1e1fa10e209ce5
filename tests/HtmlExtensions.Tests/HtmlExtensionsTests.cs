/*
 * Unit tests for a set of HTML helper extensions, asserting the exact markup of action buttons,
 * badge links, user links and collection-item hidden inputs. String extensions are called directly
 * and compared through ToString. The collection and prefix helpers instead need an IHtmlHelper
 * resolved from one shared service provider and bound to a fake request and a StringWriter. Those
 * tests put posted index values in the query string or form, call the helper several times in
 * sequence, then check the prefix captured inside each using block and the inputs written to the
 * writer.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Sellerix.HtmlExtensions.Tests
{
    public class HtmlExtensionsTests
    {
        /// <summary>
        /// Expected markup for each button on its own, reused by the single-action and
        /// combined-action tests.
        /// </summary>
        private const string Edit = "<a class=\"btn btn-sm btn-warning\" href=\"/e\" title=\"Edit\"><i class=\"material-icons\">edit</i></a>";
        private const string Details = "<a class=\"btn btn-sm btn-info\" href=\"/d\" title=\"Details\"><i class=\"material-icons\">details</i></a>";
        private const string Delete = "<a class=\"btn btn-sm btn-danger\" href=\"/x\" title=\"Delete\">X</a>";
        private const string DeleteConfirm = "<a class=\"btn btn-danger btn-sm\" href=\"/c\" onclick=\"return confirm('Are you sure, you want to delete this?')\"><i class=\"material-icons\">delete</i></a>";
        private const string Duplicate = "<a class=\"btn btn-sm btn-warning\" href=\"/u\">Duplicate</a>";

        /// <summary>
        /// Built once and shared by every test, since building a host per test would be slow and
        /// the tests keep no state in it.
        /// </summary>
        private static readonly IServiceProvider services = CreateServices();

        private static IServiceProvider CreateServices()
        {
            var builder = WebApplication.CreateBuilder();
            // Registers IHtmlHelper and the view services it depends on.
            builder.Services.AddControllersWithViews();
            return builder.Build().Services;
        }

        // Builds the IHtmlHelper that the framework hands a view, writing to the given writer.
        private static IHtmlHelper CreateHtml(string queryString, StringWriter writer, string form = null)
        {
            // The helper resolves its services through RequestServices, so it must point at the
            // built provider.
            var httpContext = new DefaultHttpContext { RequestServices = services };
            httpContext.Request.QueryString = new QueryString(queryString);

            if (form != null)
            {
                // Without a form content type the request body is not read as a form, and the
                // posted indexes would come only from the query string.
                httpContext.Request.ContentType = "application/x-www-form-urlencoded";
                httpContext.Request.Body = new MemoryStream(Encoding.UTF8.GetBytes(form));
            }

            var html = services.GetRequiredService<IHtmlHelper>();
            ((IViewContextAware)html).Contextualize(new ViewContext { HttpContext = httpContext, Writer = writer });
            return html;
        }

        [Fact]
        public void GetLinkWithBadges_EncodesLinkAndPutsDangerBeforeSuccess()
        {
            // The ampersand in the href and the tag in the text come out encoded, and the danger
            // count comes first even though it is passed first here too.
            Assert.Equal(
                "<a href=\"/o?a=1&amp;b=2\" class=\"dropdown-item\">A &lt;b&gt; <span class=\"badge badge-pill badge-danger\">2</span><span class=\"badge badge-pill badge-success\">5</span></a>",
                "/o?a=1&b=2".GetLinkWithBadges("A <b>", 2, 5).ToString());
        }

        [Fact]
        public void GetLinkWithBadges_LeavesOutNullAndZeroCounts()
        {
            // Zero and null counts both leave out their badge, leaving just the text and its
            // trailing space.
            Assert.Equal("<a href=\"/o\" class=\"dropdown-item\">A </a>", "/o".GetLinkWithBadges("A", 0, 0).ToString());
            Assert.Equal("<a href=\"/o\" class=\"dropdown-item\">A </a>", "/o".GetLinkWithBadges("A", null, null).ToString());
        }

        /// <summary>
        /// In the second case the query holds x but the form holds a and b, and the asserted a and
        /// b show the form wins when both are present.
        /// </summary>
        [Theory]
        [InlineData("?Items.index=a&Items.index=b", null)]
        [InlineData("?Items.index=x", "Items.index=a&Items.index=b")]
        public void BeginCollectionItem_ReusesPostedIndexesInOrderThenNewGuids(string queryString, string form)
        {
            var writer = new StringWriter();
            var html = CreateHtml(queryString, writer, form);
            var prefixes = new string[3];

            // Three items against two posted indexes, so the third must get a fresh index.
            for (var i = 0; i < 3; i++)
            {
                using (html.BeginCollectionItem("Items"))
                {
                    prefixes[i] = html.ViewData.TemplateInfo.HtmlFieldPrefix;
                }
            }

            Assert.Equal("Items[a]", prefixes[0]);
            Assert.Equal("Items[b]", prefixes[1]);
            // Guid.Parse throws unless the 36 characters after "Items[" are a GUID, which is how
            // the test checks the third index.
            var guid = Guid.Parse(prefixes[2].Substring("Items[".Length, 36));
            // Each item writes one hidden Items.index input with its index, in call order.
            Assert.Equal(
                "<input type=\"hidden\" name=\"Items.index\" autocomplete=\"off\" value=\"a\" />" + Environment.NewLine
                + "<input type=\"hidden\" name=\"Items.index\" autocomplete=\"off\" value=\"b\" />" + Environment.NewLine
                + $"<input type=\"hidden\" name=\"Items.index\" autocomplete=\"off\" value=\"{guid}\" />" + Environment.NewLine,
                writer.ToString());
            // Disposing each scope puts the prefix back to empty.
            Assert.Equal(string.Empty, html.ViewData.TemplateInfo.HtmlFieldPrefix);
        }

        [Fact]
        public void BeginCollectionItemCustomIndex_UsesTheGivenIndexAndReusesNothing()
        {
            var writer = new StringWriter();
            var html = CreateHtml("?Items.index=a", writer);

            // The cast is needed because this method extends the concrete HtmlHelper rather than
            // the interface.
            using (((HtmlHelper)html).BeginCollectionItemCustomIndex("Items", "x<"))
            {
                // The custom index goes into the prefix unencoded.
                Assert.Equal("Items[x<]", html.ViewData.TemplateInfo.HtmlFieldPrefix);
            }

            // The custom index consumed no posted index, so the next item still gets "a".
            using (html.BeginCollectionItem("Items"))
            {
                Assert.Equal("Items[a]", html.ViewData.TemplateInfo.HtmlFieldPrefix);
            }

            // StartsWith because the second item's input follows, while the value shows the custom
            // index is HTML-encoded in the input.
            Assert.StartsWith(
                "<input type=\"hidden\" name=\"Items.index\" autocomplete=\"off\" value=\"x&lt;\" />" + Environment.NewLine,
                writer.ToString());
        }

        [Fact]
        public void BeginHtmlFieldPrefixScope_ReplacesThePrefixAndRestoresItOnDispose()
        {
            var html = CreateHtml(string.Empty, new StringWriter());
            var templateInfo = html.ViewData.TemplateInfo;

            // Nested scopes restore in reverse order, like a stack.
            using (html.BeginHtmlFieldPrefixScope("Outer"))
            {
                using (html.BeginHtmlFieldPrefixScope("Inner"))
                {
                    Assert.Equal("Inner", templateInfo.HtmlFieldPrefix);
                }

                Assert.Equal("Outer", templateInfo.HtmlFieldPrefix);
            }

            Assert.Equal(string.Empty, templateInfo.HtmlFieldPrefix);
        }

        [Fact]
        public void Actions_RendersEveryButtonInOrder_AndActionsSbBuildsTheSame()
        {
            var expected = Edit + Details + Delete + DeleteConfirm + Duplicate;

            // A whitespace message in Actions and a null one in ActionsSb both produce the default
            // confirm text.
            Assert.Equal(expected, "/e".Actions("/d", "/x", "/c", " ", "/u").ToString());
            Assert.Equal(expected, "/e".ActionsSb("/d", "/x", "/c", null, "/u").ToString());
        }

        [Fact]
        public void Actions_LeavesOutEmptyHrefs()
        {
            // Null and empty hrefs drop their buttons.
            Assert.Equal(Details + Duplicate, string.Empty.Actions("/d", null, string.Empty, null, "/u").ToString());
            Assert.Equal(Delete + DeleteConfirm, string.Empty.ActionsSb(null, "/x", "/c", null, null).ToString());
        }

        [Fact]
        public void Actions_EscapesTheDeleteMessageForJavaScriptThenHtml()
        {
            Assert.Equal(
                "<a class=\"btn btn-danger btn-sm\" href=\"/c\" onclick=\"return confirm('It\\u0027s \\u0022A\\u0022 \\u0026 \\u003Cb\\u003E')\"><i class=\"material-icons\">delete</i></a>",
                ((string)null).Actions(null, null, "/c", "It's \"A\" & <b>").ToString());
        }

        [Fact]
        public void ActionGroups_WrapMarkupUnencoded()
        {
            // The wrapped markup is inserted as given, not encoded.
            Assert.Equal("<div class=\"btn-group-vertical\" role=\"group\"><b>x</b></div>", "<b>x</b>".ActionGroupVertical().ToString());
            Assert.Equal("<div class=\"btn-group\" role=\"group\"><b>x</b></div>", "<b>x</b>".ActionGroupHorizontal().ToString());
        }

        [Fact]
        public void SingleActions_RenderTheirButtonOrLink()
        {
            Assert.Equal(Edit, "/e".ActionEdit().ToString());
            // A null argument gives the same markup as the plain details button.
            Assert.Equal(Details, "/d".ActionDetails(null).ToString());
            // Both the href and the link text are HTML-encoded.
            Assert.Equal("<a href=\"/d?a=1&amp;b=2\">A &amp; B</a>", "/d?a=1&b=2".ActionDetailsLink("A & B").ToString());
            Assert.Equal(Delete, "/x".ActionDelete().ToString());
            Assert.Equal(DeleteConfirm, "/c".ActionDeleteConfirm().ToString());
        }

        [Fact]
        public void UserDetails_LinksToTheUserAndRejectsAnIdThatIsNoGuid()
        {
            Assert.Equal(
                "<a href=\"/User/Details/0f8fad5b-d9cb-4980-b9c1-3ad0e8b4c3a5\">Ann &lt;admin&gt;</a>",
                "0F8FAD5B-D9CB-4980-B9C1-3AD0E8B4C3A5".UserDetails("Ann <admin>").ToString());
            // An id that does not parse as a GUID throws instead of producing a link.
            Assert.Throws<FormatException>(() => "42".UserDetails("Ann"));
        }
    }
}
