using System.Runtime.InteropServices;
using System.Web;
using VCCApp.Models;
using VRC.CreatorCompanion.Core;

namespace VCCApp.Services;

public class VCCSchemeHandlers
{
    public static VCCSchemeRequest CreateVCCSchemeRequest(Uri url)
    {
        if (url.Scheme != "vcc") return null;
        if (url.Segments.Length < 2) return null;

        var schemeRequest = new VCCSchemeRequest();

        // Enum.TryParse is case-sensitive here, so the host must match the enum member's exact
        // spelling.
        if (Enum.TryParse<VCCSchemeRequest.VCCUtilityType>(url.Host, out var utilityType))
        {
            schemeRequest.UtilityType = utilityType;
        }
        else
        {
            schemeRequest.UtilityType = VCCSchemeRequest.VCCUtilityType.unknown;
            return null;
        }

        // A trailing slash leaves the segment as "addRepo/", which does not parse and so rejects
        // the URL.
        if (Enum.TryParse<VCCSchemeRequest.VPMCommand>(url.Segments[1], out var command))
        {
            schemeRequest.Command = command;
        }
        else
        {
            schemeRequest.Command = VCCSchemeRequest.VPMCommand.unknown;
            return null;
        }

        schemeRequest.Parameters = HttpUtility.ParseQueryString(url.Query);
        return schemeRequest;
    }

    public static AddPackageRepoRequest? CreateAddPackageRepoRequest(VCCSchemeRequest request)
    {
        // Only vpm/addRepo requests that carry a url query key are turned into a repository
        // request.
        if (request.UtilityType != VCCSchemeRequest.VCCUtilityType.vpm || request.Command != VCCSchemeRequest.VPMCommand.addRepo || !request.Parameters.AllKeys.Contains("url"))
            return null;

        var headers = new Dictionary<string, string>();
        var headerValues = request.Parameters.GetValues("headers[]");
        if (headerValues != null)
        {
            foreach (var headerValue in headerValues)
            {
                // Splitting at the first colon only keeps colons inside values. For example,
                // "Authorization: Bearer a:b" gives the key Authorization and the value "Bearer
                // a:b". Entries without a colon are dropped, and a repeated name keeps its last
                // value.
                var headerParts = headerValue.Split(':', 2);
                if (headerParts.Length == 2)
                {
                    headers[headerParts[0].Trim()] = headerParts[1].Trim();
                }
            }
        }

        return new AddPackageRepoRequest
        {
            url = request.Parameters["url"],
            headers = headers,
        };
    }

    public static async Task<IApiResponse?> HandleCustomUrl(Uri url)
    {
        var vccRequest = CreateVCCSchemeRequest(url);
        if (vccRequest == null)
            return new ApiResult
            {
                success = false,
                data = $"Invalid VCC Scheme URL: {url}"
            };

        switch (vccRequest.UtilityType)
        {
            case VCCSchemeRequest.VCCUtilityType.unknown:
                return new ApiResult
                {
                    success = false,
                    data = $"Unknown VCC Utility: {url.Host}"
                };
            case VCCSchemeRequest.VCCUtilityType.vpm:
                return await HandleVPMRequest(vccRequest);
        }

        return new ApiResult
        {
            success = true,
            data = $"Handling Custom url `{url}`"
        };
    }

    private static async Task<IApiResponse?> HandleVPMRequest(VCCSchemeRequest request)
    {
        switch (request.Command)
        {
            case VCCSchemeRequest.VPMCommand.unknown:
                break;
            case VCCSchemeRequest.VPMCommand.addRepo:
                return await HandleAddRepoRequest(request);
        }

        return new ApiResult
        {
            success = false,
            data = $"Unknown VPM Command: {request.Command}"
        };
    }

    private static async Task<IApiResponse?> HandleAddRepoRequest(VCCSchemeRequest request)
    {
        // A null result means the command was not addRepo or the url parameter was missing.
        var addRepoRequest = CreateAddPackageRepoRequest(request);
        if (addRepoRequest == null)
            return new ApiResult
            {
                success = false,
                data = $"Invalid VPM Command: {request.Command}"
            };

        await Program.ApiServer.SendWSMessage(new WSMessage
        {
            messageType = "addRepo",
            data = addRepoRequest.Value,
        });

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Invoke runs the call on the window's thread; the null-conditional skips it when no
            // main window exists.
            Program.MainWindow?.Invoke(() =>
            {
                Utilities.BringToFront(Program.MainWindow.WindowHandle);
            });
        }
        
        return new ApiResult
        {
            success = true,
            data = $"Sent VPM Command: {request.Command}"
        };
    }
}
