/*
 * Self-tests the update trust checks and the route and link policies. A throwaway RSA key signs a
 * sample manifest, and the manifest must verify against that key's SPKI. Tampered fields,
 * re-signed out-of-policy values and an unrelated key must all fail. Each result goes to the
 * caller's check callback with a label.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace Mustamsakati;

internal static class UpdateSelfTests {
    /// <summary>
    /// A failed case is passed to check as false instead of being thrown. The exception is the
    /// approved-route call, which passes only by not throwing.
    /// </summary>
    internal static void Run(Action<bool, string> check) {
        // Uses the first three version parts, so 1.4.1 must not count as newer while 1.5.0 must.
        var current=typeof(MainWindow).Assembly.GetName().Version!;check(!UpdateTrust.IsNewer(current.ToString(3)),"The installed release is never offered as its own update");check(UpdateTrust.IsNewer($"{current.Major}.{current.Minor+1}.0"),"A future release is still offered after version identity changes");
        using var key=RSA.Create(2048);var spki=Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var signed=new Dictionary<string,object?>{["app"]="mustamsakati",["platform"]="windows",["version"]="1.4.1",["version_code"]=8,["url"]="https://www.quavezo.com/BuildYourBusiness/downloads/mustamsakati/Mustamsakati-1.4.1-win-x64-setup.exe",["sha256"]=new string('a',64),["bytes"]=4096L,["payload_version"]=1,["signature_algorithm"]="RS256"};
        // The signature is computed before the "signature" key exists; Sign reads only the named
        // fields.
        signed["signature"]=Sign(signed,key);check(Verify(signed,spki).Version=="1.4.1","Authentic publisher manifest verifies against pinned SPKI");
        // The copy keeps the original signature, so each changed signed field must break it; any
        // exception counts as rejection.
        foreach(var (name,value) in new Dictionary<string,object?>{["version"]="1.4.2",["version_code"]=9,["sha256"]=new string('b',64),["bytes"]=4097L}){var modified=new Dictionary<string,object?>(signed){[name]=value};var rejected=false;try{Verify(modified,spki);}catch{rejected=true;}check(rejected,"Signed update tampering rejected: "+name);}
        // Each URL is re-signed, so only URL policy can reject it: plain http, lookalike host,
        // query string, other file name, userinfo.
        foreach(var url in new[]{"http://www.quavezo.com/BuildYourBusiness/downloads/mustamsakati/Mustamsakati-1.4.1-win-x64-setup.exe","https://www.quavezo.com.evil.invalid/BuildYourBusiness/downloads/mustamsakati/Mustamsakati-1.4.1-win-x64-setup.exe","https://www.quavezo.com/BuildYourBusiness/downloads/mustamsakati/Mustamsakati-1.4.1-win-x64-setup.exe?redirect=evil","https://www.quavezo.com/BuildYourBusiness/downloads/mustamsakati/other.exe","https://user@www.quavezo.com/BuildYourBusiness/downloads/mustamsakati/Mustamsakati-1.4.1-win-x64-setup.exe"}){var modified=new Dictionary<string,object?>(signed){["url"]=url};modified["signature"]=Sign(modified,key);var rejected=false;try{Verify(modified,spki);}catch{rejected=true;}check(rejected,"Even correctly signed out-of-policy update URL is denied");}
        using var untrusted=RSA.Create(2048);var wrongKeyRejected=false;try{Verify(signed,Convert.ToBase64String(untrusted.ExportSubjectPublicKeyInfo()));}catch{wrongKeyRejected=true;}check(wrongKeyRejected,"An untrusted publisher cannot authorize an update");
        // Re-signed, so policy must reject. The bytes value is 536870913, one over 2^29. Sign uses
        // fixed app and platform strings, so those changes leave the signed bytes unchanged.
        foreach(var(name,value)in new Dictionary<string,object?>{["bytes"]=536870913L,["platform"]="android",["app"]="other",["signature_algorithm"]="none",["payload_version"]=2}){var modified=new Dictionary<string,object?>(signed){[name]=value};modified["signature"]=Sign(modified,key);var rejected=false;try{Verify(modified,spki);}catch{rejected=true;}check(rejected,"Update policy rejects "+name);}
        // Only InvalidOperationException counts; other exception types propagate out of Run.
        check(MainWindow.SafeName("مشروع.mtm")=="مشروع.mtm","Native project chooser/export accepts .mtm");ApiClient.ValidateRoute("cloud/download/part","POST");check(true,"Bounded cloud downloads use approved POST route");var mutationDenied=false;try{ApiClient.ValidateRoute("cloud/project/delete","GET");}catch(InvalidOperationException){mutationDenied=true;}check(mutationDenied,"Cloud mutation GET denied");
        check(ExternalLinks.Validate("https://www.publisher.example/BuildYourBusiness/browser-entry.php#"+new string('a',64)).EndsWith(new string('a',64)),"One-use handoff accepts exact corporate path and ticket shape");check(ExternalLinks.Validate("https://wa.me/15550100100?text=Approved%20support").Contains("15550100100"),"Pending-account support allows only the supplied WhatsApp number");
    }
    /// <summary>
    /// Joins a fixed header line, fixed app and platform, then version, version_code, url, sha256
    /// and bytes with newlines, e.g. "...\n8\n...\n4096". It then signs with SHA-256 and PKCS#1
    /// v1.5 padding and returns Base64.
    /// </summary>
    private static string? Sign(Dictionary<string,object?> manifest,RSA key){var data=Encoding.UTF8.GetBytes(string.Join('\n',"SELDAVAN_UPDATE_V1","mustamsakati","windows",manifest["version"],manifest["version_code"],manifest["url"],manifest["sha256"],manifest["bytes"]));return Convert.ToBase64String(key.SignData(data,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1));}
    /// <summary>
    /// A JSON round trip gives UpdateTrust.Verify a JsonElement; the document is disposed when this
    /// returns.
    /// </summary>
    private static VerifiedUpdate Verify(Dictionary<string,object?> manifest,string trusted){using var doc=JsonDocument.Parse(JsonSerializer.Serialize(manifest));return UpdateTrust.Verify(doc.RootElement,trusted);}
}
