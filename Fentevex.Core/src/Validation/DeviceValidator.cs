using Fentevex.Core.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace Fentevex.Core.Validation;

public static class DeviceValidator
{
    public const int NameMaxLength = 100;
    public const int TokenMaxLength = 512;

    public static IReadOnlyList<ValidationError> Validate(DeviceRequest request)
    {
        var errors = new List<ValidationError>();

        // A missing name passes. Only length is checked, and it is checked on the untrimmed value.
        if (request.Name?.Length > NameMaxLength)
            errors.Add(new("Name", "too_long"));

        switch (request.Platform)
        {
            case DevicePlatform.iOS or DevicePlatform.Android:
                // A native registration names its device with a token alone. A
                // browser subscription has no such token; handing one over as well
                // would let a device be addressed two different ways at once.
                if (request.WebPush is not null)
                    errors.Add(new("WebPush", "not_applicable"));

                if (string.IsNullOrEmpty(request.Token))
                    errors.Add(new("Token", "required"));
                else if (request.Token.Length > TokenMaxLength || !request.Token.All(IsTokenChar))
                    errors.Add(new("Token", "invalid"));
                break;

            case DevicePlatform.Web:
                // A browser is addressed through what its service worker's
                // PushSubscription.toJSON() hands over — never through a token of
                // its own, which would be an address nothing on this server could use.
                if (request.Token is not null)
                    errors.Add(new("Token", "not_applicable"));

                // Token and WebPush are checked separately, so a request wrong in both ways
                // reports both errors.
                if (request.WebPush is null)
                    errors.Add(new("WebPush", "required"));
                else
                {
                    if (!PushEndpointPolicy.IsAllowed(request.WebPush.Endpoint))
                        errors.Add(new("Endpoint", "invalid_endpoint"));

                    // p256dh is a raw P-256 point, 65 bytes, so its base64url form
                    // stays inside 200 characters; auth is 16 bytes. Anything larger
                    // is not a key, and storing it would let a registration grow
                    // without bound for no reason.
                    if (!IsBase64Url(request.WebPush.P256dh, maxLength: 200) ||
                        !IsBase64Url(request.WebPush.Auth, maxLength: 100))
                        errors.Add(new("WebPush", "invalid"));
                }
                break;

            // This catches numeric values outside the enum, which deserialisation from a number
            // can produce.
            default:
                errors.Add(new("Platform", "invalid"));
                break;
        }

        return errors;
    }

    /// <summary>
    /// char.IsAsciiLetterOrDigit rejects non-ASCII letters and digits that char.IsLetterOrDigit
    /// would accept.
    /// </summary>
    private static bool IsTokenChar(char c) =>
        char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or ':';

    // base64url (unpadded, though '=' is tolerated) over ASCII only — a key that
    // arrives as anything else is not one this server could ever use to encrypt for.
    private static bool IsBase64Url(string value, int maxLength) =>
        !string.IsNullOrEmpty(value) && value.Length <= maxLength &&
        value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '=');
}
