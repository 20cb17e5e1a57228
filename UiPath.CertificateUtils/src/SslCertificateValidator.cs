/*
 * Decides whether a certificate covers a host name. It gathers the subject CN, read by splitting
 * the Subject string on commas, and the dNSName subjectAltName entries, read by parsing the raw
 * DER with BouncyCastle. Each non-empty name acts as a pattern. A pattern containing '*' must
 * first pass a shape check, and then every pattern becomes an anchored, case-insensitive regex
 * tested against the host name.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace UiPath.CertificateUtils;

public static class SslCertificateValidator
{
    private const string CanonicalNamePrefix = "CN=";

    public static bool IsValidCertificateForHostName(
        X509Certificate2 certificate,
        string hostName,
        ILogger logger)
    {
        // A null certificate yields false instead of throwing.
        if (certificate is null)
        {
            return false;
        }

        var validNamesOnCert = new List<string> { certificate.GetSubjectCanonicalName(), };
        validNamesOnCert = validNamesOnCert.Concat(certificate.GetDnsAlternativeSubjectNames()).ToList();
        logger.LogDebug("Valid names: \n" + string.Join("\n", validNamesOnCert));

        return validNamesOnCert.Any(certDnsName => !string.IsNullOrEmpty(certDnsName) && hostName.Like(certDnsName));
    }

    public static string GetSubjectCanonicalName(this X509Certificate2 certificate)
    {
        // For a Subject of "CN=example.com, O=Org", the entry "CN=example.com" is found and
        // "example.com" is returned. With no CN entry, the result is empty and is later skipped.
        var subjectCN = certificate.Subject
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .FirstOrDefault(s => s.StartsWith(CanonicalNamePrefix));
        if (!string.IsNullOrWhiteSpace(subjectCN))
        {
            return subjectCN.Substring(CanonicalNamePrefix.Length);
        }

        return string.Empty;
    }

    public static IEnumerable<string> GetDnsAlternativeSubjectNames(this X509Certificate2 certificate)
    {
        var bouncyCert = new X509CertificateParser().ReadCertificate(certificate.RawData);
        var sanList = X509ExtensionUtilities.GetSubjectAlternativeNames(bouncyCert);

        // Keeps only subjectAltName entries of the dNSName form, so IP addresses, emails and
        // URIs are ignored.
        return sanList.OfType<IList>()
            .Where(altName => (int)altName[0] == GeneralName.DnsName)
            .Select(altName => (string)altName[1]);
    }

    private static bool Like(this string input, string pattern)
    => IsSupportedWildcardPattern(pattern) && Regex.IsMatch(input, WildcardStringToRegex(pattern), RegexOptions.IgnoreCase);

    private static bool IsSupportedWildcardPattern(string pattern)
    {
        // A pattern with a '*' passes only if its first '.' comes after the first character, no
        // '*' follows that dot, and something other than dots follows it. So "*.example.com"
        // passes, while "a.*.com", "*" and "*." fail.
        if (pattern.IndexOf('*') < 0)
        {
            return true;
        }

        var labelEnd = pattern.IndexOf('.');
        return labelEnd > 0
            && pattern.IndexOf('*', labelEnd) < 0
            && pattern.Substring(labelEnd + 1).Trim('.').Length > 0;
    }

    private static string WildcardStringToRegex(string value)
      => "^" + Regex.Escape(value).Replace(@"\*", @"[^\.]+") + "$";
}
