/*
 * Builds HTML fragments for Razor views: small button and link markup whose hrefs and texts are
 * HTML-encoded, plus helpers for rendering editable collection items. The public Action and
 * Actions methods wrap private builders such as Edit, Details, Delete, DeleteConfirm and Duplicate
 * in HtmlString. BeginCollectionItem writes a hidden index input and opens a field-prefix scope.
 * It takes indexes from a per-request queue kept in HttpContext.Items, so a re-rendered form
 * reuses the indexes that were posted. Each scope it returns must be disposed to restore the
 * earlier prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.Primitives;

namespace Sellerix.HtmlExtensions
{
    public static class HtmlExtensions
    {
        /// <summary>
        /// Prefix of the HttpContext.Items key; the collection name is appended to it, so each
        /// collection gets its own queue for the current request.
        /// </summary>
        private const string idsToReuseKey = "__htmlPrefixScopeExtensions_IdsToReuse_";
        private const string DefaultDetailsName = "Details";
        private const string DefaultDeleteTitle = "Delete";

        /// <summary>
        /// Renders a dropdown item link followed by up to two count badges, danger before success.
        /// A null or non-positive count gives no badge, since a null int? compares false. For
        /// example, danger 3 and success 0 yield a single danger pill showing 3.
        /// </summary>
        public static HtmlString GetLinkWithBadges(this String url, String linkName, int? danger = 0, int? success = 0)
        {
            string badges = string.Empty;

            if (danger > 0)
            {
                badges += $"<span class=\"badge badge-pill badge-danger\">{danger}</span>";
            }

            if (success > 0)
            {
                badges += $"<span class=\"badge badge-pill badge-success\">{success}</span>";
            }

            return new HtmlString("<a href=\""+WebUtility.HtmlEncode(url)+"\" class=\"dropdown-item\">" + WebUtility.HtmlEncode(linkName) + " " + badges + "</a>");
        }

        public static IDisposable BeginCollectionItem(this IHtmlHelper html, string collectionName)
        {
            // We need to use the same sequence of IDs following a server-side validation failure,  
            // otherwise the framework won't render the validation error messages next to each item.
            var idsToReuse = GetIdsToReuse(html.ViewContext.HttpContext, collectionName);
            // Posted indexes are taken in order, one per rendered item; once they run out, each
            // further item gets a new GUID.
            string itemIndex = idsToReuse.Count > 0 ? idsToReuse.Dequeue() : Guid.NewGuid().ToString();

            // autocomplete="off" is needed to work around https://bugzilla.mozilla.org/show_bug.cgi?id=791454
            html.ViewContext.Writer.WriteLine(
                $"<input type=\"hidden\" name=\"{collectionName}.index\" autocomplete=\"off\" value=\"{html.Encode(itemIndex)}\" />");

            // Field names inside the scope become collectionName[itemIndex].Field, which model
            // binding matches against the hidden index value written above. The caller must
            // dispose the result to restore the previous prefix.
            return html.BeginHtmlFieldPrefixScope($"{collectionName}[{itemIndex}]");
        }

        /// <summary>
        /// Works like BeginCollectionItem, but the caller chooses the index and the reuse queue is
        /// neither read nor consumed.
        /// </summary>
        public static IDisposable BeginCollectionItemCustomIndex(this HtmlHelper html, string collectionName, string index)
        {
            // autocomplete="off" is needed to work around https://bugzilla.mozilla.org/show_bug.cgi?id=791454
            html.ViewContext.Writer.WriteLine(
                $"<input type=\"hidden\" name=\"{collectionName}.index\" autocomplete=\"off\" value=\"{html.Encode(index)}\" />");

            return html.BeginHtmlFieldPrefixScope($"{collectionName}[{index}]");
        }

        /// <summary>
        /// The returned scope replaces ViewData.TemplateInfo.HtmlFieldPrefix until it is disposed;
        /// nested scopes must be disposed innermost first for the prefixes to unwind correctly.
        /// </summary>
        public static IDisposable BeginHtmlFieldPrefixScope(this IHtmlHelper html, string htmlFieldPrefix)
        {
            return new HtmlFieldPrefixScope(html.ViewData.TemplateInfo, htmlFieldPrefix);
        }

        /// <summary>
        /// The value is placed inside the group as given, without encoding, so it may carry markup
        /// such as the output of Actions.
        /// </summary>
        public static HtmlString ActionGroupVertical(this string value)
        {
            return new HtmlString("<div class=\"btn-group-vertical\" role=\"group\">" + value + "</div>");
        }

        public static HtmlString ActionGroupHorizontal(this string value)
        {
            return new HtmlString("<div class=\"btn-group\" role=\"group\">" + value + "</div>");
        }

        /// <summary>
        /// Appends buttons in a fixed order: edit, details, delete, delete-confirm, duplicate. A
        /// null or empty href leaves its button out, and if every href is missing the result is an
        /// empty HtmlString. deleteMessage affects only the delete-confirm button.
        /// </summary>
        public static HtmlString Actions(this string hrefEdit, string hrefDetails = null, string hrefDelete = null, string hrefDeleteConfirm = null, string deleteMessage = null, string duplicateHref = null)
        {
            var sbResult = new StringBuilder();

            if (!string.IsNullOrEmpty(hrefEdit))
            {
                sbResult.Append(hrefEdit.Edit());
            }

            if (!string.IsNullOrEmpty(hrefDetails))
            {
                sbResult.Append(hrefDetails.Details(DefaultDetailsName));
            }

            if (!string.IsNullOrEmpty(hrefDelete))
            {
                sbResult.Append(hrefDelete.Delete(DefaultDeleteTitle));
            }

            if (!string.IsNullOrEmpty(hrefDeleteConfirm))
            {
                sbResult.Append(hrefDeleteConfirm.DeleteConfirm(deleteMessage));
            }

            if (!string.IsNullOrEmpty(duplicateHref))
            {
                sbResult.Append(duplicateHref.Duplicate());
            }

            return new HtmlString(sbResult.ToString());
        }

        /// <summary>
        /// Builds the same buttons in the same order as Actions but returns the builder, so the
        /// caller can append more before wrapping the result.
        /// </summary>
        public static StringBuilder ActionsSb(this string hrefEdit, string hrefDetails, string hrefDelete, string hrefDeleteConfirm, string deleteMessage, string hrefDuplicate)
        {
            var sbResult = new StringBuilder();

            if (!string.IsNullOrEmpty(hrefEdit))
            {
                sbResult.Append(hrefEdit.Edit());
            }

            if (!string.IsNullOrEmpty(hrefDetails))
            {
                sbResult.Append(hrefDetails.Details(DefaultDetailsName));
            }

            if (!string.IsNullOrEmpty(hrefDelete))
            {
                sbResult.Append(hrefDelete.Delete(DefaultDeleteTitle));
            }

            if (!string.IsNullOrEmpty(hrefDeleteConfirm))
            {
                sbResult.Append(hrefDeleteConfirm.DeleteConfirm(deleteMessage));
            }

            if (!string.IsNullOrEmpty(hrefDuplicate))
            {
                sbResult.Append(hrefDuplicate.Duplicate());
            }

            return sbResult;
        }
  
        public static HtmlString ActionEdit(this string href)
        {
            return new HtmlString(href.Edit());
        }

        public static HtmlString ActionDetailsLink(this string href, string name)
        {
            return new HtmlString(href.DetailsLink(name));
        }

        public static HtmlString ActionDetails(this string href, string name = DefaultDetailsName)
        {
            return new HtmlString(href.Details(name));
        }

        public static HtmlString ActionDelete(this string href)
        {
            return new HtmlString(href.Delete(DefaultDeleteTitle));
        }

        public static HtmlString ActionDeleteConfirm(this string href)
        {
            return new HtmlString(href.DeleteConfirm());
        }

        /// <summary>
        /// Guid.Parse throws on a null or non-GUID string instead of rendering a link.
        /// </summary>
        public static HtmlString UserDetails(this string id, string name)
        {
            return UserDetails(Guid.Parse(id), name);
        }

        public static HtmlString UserDetails(this Guid id, string name)
        {
            // The id needs no encoding because a formatted Guid holds only hex digits and hyphens;
            // only the name is encoded.
            return new HtmlString($@"<a href=""/User/Details/{id}"">{WebUtility.HtmlEncode(name)}</a>");
        }

        /// <summary>
        /// Renders a plain text link, unlike Details, which renders an icon button with the name as
        /// its tooltip.
        /// </summary>
        private static string DetailsLink(this string href, string name)
        {
            return "<a href=\"" + WebUtility.HtmlEncode(href) + "\">" + WebUtility.HtmlEncode(name) + "</a>";
        }

        private static string Edit(this string href)
        {
            return "<a class=\"btn btn-sm btn-warning\" href=\"" + WebUtility.HtmlEncode(href) + "\" title=\"Edit\"><i class=\"material-icons\">edit</i></a>";
        }

        private static string Delete(this string href, string title = DefaultDeleteTitle)
        {
            return "<a class=\"btn btn-sm btn-danger\" href=\"" + WebUtility.HtmlEncode(href) + "\" title=\"" + WebUtility.HtmlEncode(title) + "\">X</a>";
        }

        private static string Duplicate(this string href)
        {
            return "<a class=\"btn btn-sm btn-warning\" href=\"" + WebUtility.HtmlEncode(href) + "\">Duplicate</a>";
        }
        

        private static string Details(this string href, string name = DefaultDetailsName)
        {
            // A null name is replaced even though there is a default, because ActionDetails hands
            // on its caller's name, null included.
            if (name == null)
            {
                name = DefaultDetailsName;
            }

            return "<a class=\"btn btn-sm btn-info\" href=\"" + WebUtility.HtmlEncode(href) + "\" title=\"" + WebUtility.HtmlEncode(name) + "\"><i class=\"material-icons\">details</i></a>";
        }

        /// <summary>
        /// A null, empty or whitespace message falls back to the default prompt.
        /// </summary>
        private static string DeleteConfirm(this string href, string message = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                message = "Are you sure, you want to delete this?";
            }

            // The message sits in a single-quoted JavaScript string inside a double-quoted
            // attribute. It is therefore JavaScript-encoded first and the result HTML-encoded, and
            // the browser removes the HTML layer before running the script. If the user cancels,
            // confirm returns false and the navigation stops.
            return "<a class=\"btn btn-danger btn-sm\" href=\"" + WebUtility.HtmlEncode(href) + "\" onclick=\"return confirm('" + WebUtility.HtmlEncode(JavaScriptEncoder.Default.Encode(message)) + "')\"><i class=\"material-icons\">delete</i></a>";
        }

        /// <summary>
        /// Returns the same queue object for every call with the same collection name within a
        /// request, so ids dequeued by one BeginCollectionItem call are gone for the next.
        /// </summary>
        private static Queue<string> GetIdsToReuse(this HttpContext httpContext, string collectionName)
        {
            var key = idsToReuseKey + collectionName;
            var queue = (Queue<string>)httpContext.Items[key];

            if (queue == null)
            {
                // The queue is stored before it is filled, so later calls skip re-reading the
                // request even when it held no ids.
                httpContext.Items[key] = queue = new Queue<string>();

                // Reads the indexes posted back under "<collectionName>.index": from the form body
                // when it holds them, as model binding does, else from the query. If several values
                // share that key, ToString joins them with commas, so the Split below recovers
                // each one. For example, "a,b" queues a then b.
                var request = httpContext.Request;
                var indexKey = collectionName + ".index";
                var previouslyUsedIds = request.HasFormContentType && request.Form.ContainsKey(indexKey)
                    ? request.Form[indexKey]
                    : request.Query[indexKey];

                // If nothing was posted, the queue stays empty and every item gets a new GUID.
                if (!string.IsNullOrEmpty(previouslyUsedIds))
                {
                    foreach (string previouslyUsedId in previouslyUsedIds.ToString().Split(','))
                    {
                        queue.Enqueue(previouslyUsedId);
                    }
                }
            }

            return queue;
        }
    }
}
