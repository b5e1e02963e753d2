/*
 * Lists the account states; several later names are aliases that share a value, so Ready equals
 * Active.
 */
using System.Security;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace CreatorDesktop {
 internal enum AccountPhase{SignedOut,SignedIn,NoMembership,Expired,Active,ServiceUnavailable,SessionExpired,Ready=Active,IdentityReady=NoMembership,RegisteredUnsubscribed=Expired,ServerUnavailable=ServiceUnavailable}
}
