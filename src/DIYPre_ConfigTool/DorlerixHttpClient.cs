/*
 * Fetches a URL with HttpClient and returns a remoteData holding the response stream and a
 * RemoteResult code. With no network reported, data stays null and the result stays RR_OK. An
 * HttpRequestException, including a non-success status raised by EnsureSuccessStatusCode, gives
 * RR_FILE_NOT_FOUND. Extract only logs a download-complete message.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;


namespace DIYPre_ConfigTool {
  class DorlerixHttpClient {
    internal static async Task<remoteData> GetRemoteUpdateFile(string url) {
      remoteData responseBody;
      responseBody.remoteResult = RemoteResult.RR_OK;
      responseBody.data = null;
      try {
        if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) {
          using (HttpClient client = new HttpClient()) {
            HttpResponseMessage response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            Stream responseStream = await response.Content.ReadAsStreamAsync();
            responseBody.data = responseStream;
          }
        }
      } catch(HttpRequestException) {
        responseBody.remoteResult = RemoteResult.RR_FILE_NOT_FOUND;
      }
      return responseBody;
    }
    public static void Extract(object sender, AsyncCompletedEventArgs e) {
      Console.WriteLine("File has been downloaded.");
    }
  }
}
