/*
 * Tests login, logout, password change and the licence check against the agent that AgentFixture
 * starts once for the "agent" collection, mostly through HTTP posts to port 8081. Two tests also
 * start a second copy with Restart on its own port and post to it with a token issued by the first
 * copy, so the session can only carry over through the shared database. The password test rewrites
 * cfg/config.json and puts PassHash back in a finally block, because every other test in the
 * collection logs in with it.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Agent.AgentFixture;

namespace Tests.Agent
{
    [Collection("agent")]
    public class AuthTests
    {
        [Fact]
        public void StartCreatesDatabaseServesHttpAndRestartKeepsSessions()
        {
            Assert.True(File.Exists(Path.Combine(Dir, "snmpagent.db")));
            var token = Login();
            Assert.NotNull(token);
            // The new copy opens the same snmpagent.db but starts with empty static state, so port
            // 8083 accepting the token shows the session was written to the database at login.
            var restarted = Restart(8083);
            var answer = Post("auth/changePassword", new { token, oldPassHash = PassHash, newPassHash = PassHash }, 8083);
            Assert.Equal("OK", (string)answer["SymbCode"]);
        }

        [Fact]
        public void LogInChecksPasswordHashAndLogin()
        {
            var ok = Post("auth/auth", new { login = "admin", passhash = PassHash });
            Assert.Equal("OK", (string)ok["SymbCode"]);
            // A token is 64 characters long, the same length as PassHash.
            Assert.Equal(64, ((string)ok["token"]).Length);
            // Only the first character differs, so the whole hash must be compared for this to
            // fail.
            var wrong = Post("auth/auth", new { login = "admin", passhash = "0" + PassHash.Substring(1) });
            Assert.Equal("INVALID_LOGIN_OR_PASSWORD", (string)wrong["SymbCode"]);
            // An empty login only has to fail somehow; the exact code is not checked, but no token
            // may come back.
            var empty = Post("auth/auth", new { login = "", passhash = PassHash });
            Assert.NotEqual("OK", (string)empty["SymbCode"]);
            Assert.Null(empty["token"]);
        }

        [Fact]
        public void LogOutEndsTheSession()
        {
            var token = Login();
            Assert.Equal("OK", (string)Post("auth/logout", new { token })["SymbCode"]);
            // changePassword serves as the probe for a live session: it needs a valid token, and
            // with equal old and new hashes it changes nothing.
            var after = Post("auth/changePassword", new { token, oldPassHash = PassHash, newPassHash = PassHash });
            Assert.NotEqual("OK", (string)after["SymbCode"]);

            // After a restart the session is only in the database: log-out deletes it there.
            token = Login();
            Restart(8087);
            // The token came from port 8081 and is logged out on 8087, so the second copy can only
            // find the session in the database.
            Assert.Equal("OK", (string)Post("auth/logout", new { token }, 8087)["SymbCode"]);
            after = Post("auth/changePassword", new { token, oldPassHash = PassHash, newPassHash = PassHash }, 8087);
            Assert.NotEqual("OK", (string)after["SymbCode"]);
        }

        [Fact]
        public void ChangePasswordPersistsTheNewHash()
        {
            var token = Login();
            var newHash = new string('a', 64);
            var wrongOld = Post("auth/changePassword", new { token, oldPassHash = newHash, newPassHash = newHash });
            Assert.NotEqual("OK", (string)wrongOld["SymbCode"]);
            try
            {
                Assert.Equal("OK", (string)Post("auth/changePassword", new { token, oldPassHash = PassHash, newPassHash = newHash })["SymbCode"]);
                // The new hash must reach the file on disk, not only the running agent's memory.
                Assert.Equal(newHash, (string)JObject.Parse(File.ReadAllText(Path.Combine(Dir, "cfg/config.json")))["PassHash"]);
                Assert.Equal("OK", (string)Post("auth/auth", new { login = "admin", passhash = newHash })["SymbCode"]);
                Assert.Equal("INVALID_LOGIN_OR_PASSWORD", (string)Post("auth/auth", new { login = "admin", passhash = PassHash })["SymbCode"]);
            }
            finally
            {
                // Runs even after a failed assertion, so later tests can still log in with
                // PassHash; the token stays valid across the change.
                Post("auth/changePassword", new { token, oldPassHash = newHash, newPassHash = PassHash });
            }
        }

        [Fact]
        public void LicenceCheckRefusesOtherModules()
        {
            // Login succeeds, but this HTTP route answers LICENSE_ERROR; DeviceTests calls
            // ConfigModule directly in-process, not through this route.
            var answer = Post("config/getGlobal", new { token = Login() });
            Assert.Equal("LICENSE_ERROR", (string)answer["SymbCode"]);
        }
    }
}
