/*
 * xUnit tests of admin password setup, login, tokens, throttling, password change and reset, run
 * against one in-process service shared through a collection fixture. The tests share its stored
 * password, token manager and throttle. So each test that changes the password or trips the
 * throttle restores it in a finally block, and most end with a fresh _service.Login().
 */
using SbaCommon;
using SbaServiceCore;
using SbaServiceCore.AdminSettings;
using Xunit;
using static SbaCommon.Consts;

namespace SbaTests
{
    [Collection(InProcessServiceCollection.Name)]
    public class AdminUserSettingsTests
    {
        private readonly ServiceFixture _service;

        public AdminUserSettingsTests(ServiceFixture service)
        {
            _service = service;
        }

        [Fact]
        public void SetUpConfiguresThePasswordOnceAndKeepsTheQuestionIndexes()
        {
            // The fixture's set-up response already holds a login token, and that token logs in
            // straight away.
            Assert.Equal((int)ErrorCodes.Success, _service.SetUpResponse.StatusCode);
            Assert.Equal((int)ErrorCodes.Success, _service.Admin.Login(_service.SetUpResponse.LoginToken).StatusCode);
            Assert.True(_service.Admin.IsAdminPasswordConfigured());
            Assert.Equal(new[] { 1, 5, 9 }, _service.Admin.GetSecurityQuestionIndexes());

            // A second SetAdminPassword must return AlreadyConfigured and leave the first password
            // working.
            AdminCallResponse again = _service.Admin.SetAdminPassword(ServiceFixture.Hash("other"),
                ServiceFixture.Answers("a", "b", "c"));
            Assert.Equal((int)ErrorCodes.AlreadyConfigured, again.StatusCode);
            Assert.Equal((int)ErrorCodes.Success, _service.Admin.Login(ServiceFixture.PasswordHash).StatusCode);
        }

        [Fact]
        public void LoginByHashGivesATokenThatLogsInUntilLogout()
        {
            string token = _service.Login();
            // Checks that the token cannot be mistaken for a password hash by its length.
            Assert.NotEqual(64, token.Length);

            AdminCallResponse byToken = _service.Admin.Login(token);
            Assert.Equal((int)ErrorCodes.Success, byToken.StatusCode);
            Assert.Equal(token, byToken.LoginToken);

            Assert.Equal((int)ErrorCodes.Success, _service.Admin.Logout(token));
            // After Logout the same token must be refused.
            Assert.Equal((int)ErrorCodes.LoginInvalid, _service.Admin.Login(token).StatusCode);
            _service.Login();
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            AdminCallResponse response = _service.Admin.Login(ServiceFixture.Hash("wrong"));

            Assert.Equal((int)ErrorCodes.LoginInvalid, response.StatusCode);
            // A refused login returns an empty token, not null.
            Assert.Equal(string.Empty, response.LoginToken);
            _service.Login();
        }

        [Fact]
        public void ThreeWrongAttemptsThrottleEvenTheRightPassword()
        {
            // The finally resets the shared throttle, so a failing assertion here cannot leave
            // later tests throttled.
            try
            {
                // Three failures reach the throttle limit, so even the right hash is refused for
                // the next 60 seconds.
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal((int)ErrorCodes.LoginInvalid, _service.Admin.Login(ServiceFixture.Hash("wrong")).StatusCode);
                }

                Assert.Equal((int)ErrorCodes.Throttled, _service.Admin.Login(ServiceFixture.PasswordHash).StatusCode);
                // The throttle covers the forgotten-password reset as well as login.
                Assert.Equal((int)ErrorCodes.Throttled, _service.Admin.ResetForgottenAdminPassword(
                    ServiceFixture.PasswordHash, ServiceFixture.Answers("blue", "paris", "rex")).StatusCode);
            }
            finally
            {
                Throttling.Instance.ResetAttemptCount();
            }

            _service.Login();
        }

        [Fact]
        public void ChangePasswordReplacesItAndEndsTheOldTokens()
        {
            string oldToken = _service.Login();
            string newHash = ServiceFixture.Hash("New password 2?");

            AdminCallResponse wrongOld = _service.Admin.ChangeAdminPassword(ServiceFixture.Hash("wrong"), newHash,
                ServiceFixture.Answers(null, null, null));
            Assert.Equal((int)ErrorCodes.LoginInvalid, wrongOld.StatusCode);

            // The change succeeds with all-null answers.
            AdminCallResponse changed = _service.Admin.ChangeAdminPassword(ServiceFixture.PasswordHash, newHash,
                ServiceFixture.Answers(null, null, null));
            try
            {
                Assert.Equal((int)ErrorCodes.Success, changed.StatusCode);
                // Changing the password ends the tokens issued before it.
                Assert.Equal((int)ErrorCodes.LoginInvalid, _service.Admin.Login(oldToken).StatusCode);
                Assert.Equal((int)ErrorCodes.LoginInvalid, _service.Admin.Login(ServiceFixture.PasswordHash).StatusCode);
                Assert.Equal((int)ErrorCodes.Success, _service.Admin.Login(newHash).StatusCode);
            }
            finally
            {
                // Restores the fixture's password whether or not the assertions passed; its result
                // is not checked.
                _service.Admin.ChangeAdminPassword(newHash, ServiceFixture.PasswordHash, ServiceFixture.Answers(null, null, null));
            }

            _service.Login();
        }

        [Fact]
        public void ForgottenPasswordIsResetOnlyWithTheRightAnswers()
        {
            string newHash = ServiceFixture.Hash("Forgotten 3#");

            // One wrong answer out of three is enough to refuse the reset.
            AdminCallResponse wrongAnswers = _service.Admin.ResetForgottenAdminPassword(newHash,
                ServiceFixture.Answers("blue", "paris", "fido"));
            Assert.Equal((int)ErrorCodes.LoginInvalid, wrongAnswers.StatusCode);

            AdminCallResponse reset = _service.Admin.ResetForgottenAdminPassword(newHash,
                ServiceFixture.Answers("blue", "paris", "rex"));
            try
            {
                Assert.Equal((int)ErrorCodes.Success, reset.StatusCode);
                Assert.Equal((int)ErrorCodes.Success, _service.Admin.Login(newHash).StatusCode);
            }
            finally
            {
                // Resets back with the right answers so later tests can log in with the fixture's
                // hash.
                _service.Admin.ResetForgottenAdminPassword(ServiceFixture.PasswordHash,
                    ServiceFixture.Answers("blue", "paris", "rex"));
            }

            _service.Login();
        }

        [Fact]
        public void MalformedInputIsRefusedBeforeThePasswordIsChecked()
        {
            string newHash = ServiceFixture.Hash("x");

            // Each call is malformed in a different way. They pass an empty hash, an old hash that
            // is too short, two answers instead of three, a repeated question index, and question
            // index 14. A null token on Logout is refused too.
            Assert.Equal((int)ErrorCodes.InvalidInput, _service.Admin.Login(string.Empty).StatusCode);
            Assert.Equal((int)ErrorCodes.InvalidInput, _service.Admin.ChangeAdminPassword("short", newHash,
                ServiceFixture.Answers(null, null, null)).StatusCode);
            Assert.Equal((int)ErrorCodes.InvalidInput, _service.Admin.ChangeAdminPassword(ServiceFixture.PasswordHash, newHash,
                new[] { new SecurityQuestionAnswer(1, string.Empty), new SecurityQuestionAnswer(5, string.Empty) }).StatusCode);
            Assert.Equal((int)ErrorCodes.InvalidInput, _service.Admin.ResetForgottenAdminPassword(newHash, new[]
            {
                new SecurityQuestionAnswer(1, ServiceFixture.Hash("a")), new SecurityQuestionAnswer(1, ServiceFixture.Hash("b")),
                new SecurityQuestionAnswer(9, ServiceFixture.Hash("c"))
            }).StatusCode);
            Assert.Equal((int)ErrorCodes.InvalidInput, _service.Admin.ResetForgottenAdminPassword(newHash, new[]
            {
                new SecurityQuestionAnswer(1, ServiceFixture.Hash("a")), new SecurityQuestionAnswer(5, ServiceFixture.Hash("b")),
                new SecurityQuestionAnswer(14, ServiceFixture.Hash("c"))
            }).StatusCode);
            Assert.Equal((int)ErrorCodes.InvalidInput, _service.Admin.Logout(null));
            // The right password still logs in, so none of the malformed calls above tripped the
            // throttle.
            Assert.Equal((int)ErrorCodes.Success, _service.Admin.Login(ServiceFixture.PasswordHash).StatusCode);
        }

        [Fact]
        public void AdminDataSurvivesANewAdminLoginOverTheSameFile()
        {
            // A new AdminLogin over the same ServiceDataFile and Throttling singletons must read
            // back the stored password and question indexes, as it would after a restart.
            var restarted = new AdminLogin(ServiceDataFile.Instance, Throttling.Instance);

            Assert.True(restarted.IsAdminPasswordConfigured());
            Assert.Equal(new[] { 1, 5, 9 }, restarted.GetSecurityQuestionIndexes());
            Assert.Equal((int)ErrorCodes.Success, restarted.Login(ServiceFixture.PasswordHash).StatusCode);
            // Resetting to the same hash leaves the shared password unchanged for later tests.
            Assert.Equal((int)ErrorCodes.Success, restarted.ForgotAdminPassword(ServiceFixture.PasswordHash,
                ServiceFixture.Answers("blue", "paris", "rex")).StatusCode);
        }

        [Fact]
        public void UninstallIsRefusedWithoutAValidToken()
        {
            // Uninstall returns a bare status code rather than a response object, and refuses an
            // Id that is not a stored token.
            Assert.Equal((int)ErrorCodes.LoginInvalid, new UninstallUnconfigure().Uninstall("not-a-token"));
            _service.Login();
        }
    }
}
