/*
 * Reads the HTML file named by args[0], signs it with SignHtml as the identity args[9] names, and
 * prints the result.
 */
using System;
using System.IO;
using System.Security.Principal;
using Ellano.Core.Helpers;
using Ellano.Platform.Data;

// Arguments: as the README says.
var request = new SelectRequest { Identity = new GenericIdentity(args[9]) };
string signed = SignatureHelper.SignHtml(request, File.ReadAllText(args[0]), args[1], args[2], args[3], args[4], args[5], args[6], args[7], args[8]);
Console.WriteLine(signed == "" ? "Not signed: SignHtml returned an empty string." : signed);
