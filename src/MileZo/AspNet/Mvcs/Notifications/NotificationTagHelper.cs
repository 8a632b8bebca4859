/*
 * Renders each notification element, matched by the tag helper naming convention, as an a element.
 */
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace MileZo.AspNet.Mvcs.Notifications
{
    public class NotificationTagHelper : TagHelper
    {
        public override void Process(
            TagHelperContext context, TagHelperOutput output)
            => output.TagName = "a";
    }
}
