/*
 * Extension that calls a named JavaScript function in a WebView2 page, passing each argument
 * serialized to JSON.
 */
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Velderix
{
   public static class Extensions
   {
      public static async Task<string> InvokeScriptAsync(
        this WebView2 webView2, string functionName, params object[] parameters)
      {
         // Builds call text such as `setText("hi", 3);` from InvokeScriptAsync("setText", "hi",
         // 3); with no parameters it becomes `setText();`.
         var funcStr = functionName + "(";
         for (int i = 0; i < parameters.Length; i++)
         {
            funcStr += JsonConvert.SerializeObject(parameters[i]);
            if (i < parameters.Length - 1)
            {
               funcStr += ", ";
            }
         }
         funcStr += ");";
         // The returned string is the script result as WebView2 hands it back, encoded as JSON.
         return await webView2.ExecuteScriptAsync(funcStr);
      }
   }
}
