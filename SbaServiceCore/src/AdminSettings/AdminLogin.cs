/*
 * Keeps one administrator password and three security-question answers, loaded once from the
 * service data file and rewritten in full after each change. Callers send 64-character hashes, and
 * PasswordProcessor salts and encodes them again before anything is stored or compared.
 * SetAdminPassword works only while nothing is configured; ChangeAdminPassword,
 * ForgotAdminPassword, Login and Logout need a configured state. Change, Forgot and Login check
 * input shape first, then throttling, count each failed credential check, and clear the count once
 * a password or the answers are accepted. Change and Forgot then invalidate outstanding tokens
 * through LoginTokenManager and return a newly generated one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.Services.Security.Helpers;
using SbaCommon;
using static SbaCommon.Consts;

namespace SbaServiceCore.AdminSettings
{
    public class AdminLogin
    {
        /// <summary>
        /// The constructor reads and SaveData writes under this name, so both must use the same
        /// value for saved settings to be found again.
        /// </summary>
        private const string ServiceDataElementName = "AdminPasswordData";
        /// <summary>
        /// Exact number of answers every request must carry; it also sizes the placeholder array in
        /// AdminSettingsData.
        /// </summary>
        public const int NumSecurityQuestions = 3;
        /// <summary>
        /// Valid question indexes are 0 through 13 inclusive, 14 distinct values.
        /// </summary>
        private const int SecurityQuestionMaxIndex = 13;
        /// <summary>
        /// Required length of every password and answer hash, the size of a SHA-256 digest written
        /// as hex; Login also uses it to tell a password hash from a token.
        /// </summary>
        private const int Sha256HashSize = 64;

        private readonly ServiceDataFile _serviceDataFile;
        /// <summary>
        /// In-memory copy of the persisted settings; every method reads it, and SavePasswordData
        /// changes it in place before writing it back.
        /// </summary>
        private readonly AdminSettingsData _adminSettingsData;
        private readonly IThrottling _throttling;

        public AdminLogin(ServiceDataFile serviceDataFile, IThrottling throttling)
        {
            _serviceDataFile = serviceDataFile;
            _throttling = throttling;

            // An 8-byte salt and 8000 rounds of the processor's own iterated, salted SHA256 hash.
            PasswordProcessor.Initialize();
            PasswordProcessor.ConfigurePasswordProcessor(saltByteLength: 8, hashIterationCount: 8000,
                hashAlgorithm: HashAlgorithmType.SHA256);
            // Any exception from loading or parsing falls back to a fresh AdminSettingsData, so
            // the service starts unconfigured with three placeholder questions instead of failing
            // to construct.
            try
            {
                var loadedString = _serviceDataFile.Load(ServiceDataElementName);
                _adminSettingsData = Serializer.DeserializeXmlElement<AdminSettingsData>(loadedString);
            }
            catch (Exception ex)
            {
                Logger.WriteDebug("Error DeserializeXmlElement for Usb Blocking Data", ex);
                _adminSettingsData = new AdminSettingsData();
            }
        }

        public bool IsAdminPasswordConfigured()
        {
            return _adminSettingsData.Configured;
        }

        public int[] GetSecurityQuestionIndexes()
        {
            // Indexes come back in stored order, which is the order ForgotAdminPassword requires
            // answers in; an unconfigured instance returns an empty array, not the -1
            // placeholders.
            return
                !_adminSettingsData.Configured
                    ? new int[]{}
                    : _adminSettingsData.SecurityQuestions.Select(
                        securityQuestionAnswer => securityQuestionAnswer.QuestionIndex).ToArray();
        }

        public AdminCallResponse SetAdminPassword(string passwordHash, SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            // Setting is allowed only once; afterwards the password can be replaced only through
            // ChangeAdminPassword or ForgotAdminPassword, which need the old password or the
            // answers.
            if (_adminSettingsData.Configured)
            {
                return new AdminCallResponse(ErrorCodes.AlreadyConfigured);
            }
            // Throttling is not consulted here; the only checks are on the shape of the input, and
            // every answer must carry a full 64-character hash.
            if (!ValidInputParams(passwordHash, securityQuestionAnswers))
            {
                return new AdminCallResponse(ErrorCodes.InvalidInput);
            }
            // The placeholders hold index -1, which never equals a validated index, so
            // SavePasswordData encodes all three answers.
            SavePasswordData(passwordHash, securityQuestionAnswers);
            var loginToken = LoginTokenManager.Instance.GenerateLoginToken();
            return new AdminCallResponse(loginToken);
        }

        /// <summary>
        /// Requires the current password; an empty newPasswordHash keeps that password and only
        /// replaces the questions. An answer whose index equals the saved index at the same
        /// position and whose hash is empty keeps the saved encoded answer, so one question can
        /// change without re-sending the others.
        /// </summary>
        public AdminCallResponse ChangeAdminPassword(string oldPasswordHash, string newPasswordHash,
            SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            if (!_adminSettingsData.Configured)
            {
                return new AdminCallResponse(ErrorCodes.NotConfigured);
            }
            // Shape is checked before throttling, so malformed requests get InvalidInput and are
            // never counted as failed attempts.
            if (!ValidInputParams(oldPasswordHash, newPasswordHash, securityQuestionAnswers))
            {
                return new AdminCallResponse(ErrorCodes.InvalidInput);
            }
            if (_throttling.CurrentlyThrottled)
            {
                return new AdminCallResponse(ErrorCodes.Throttled);
            }
            // Only a wrong old password counts toward throttling.
            if (!ValidatePassword(oldPasswordHash))
            {
                _throttling.IncrementInvalidCount();
                return new AdminCallResponse(ErrorCodes.LoginInvalid);
            }
            // Example: old hash H and an empty new hash; H is saved again as the password, so only
            // the questions can change.
            if (string.IsNullOrEmpty(newPasswordHash))
            {
                newPasswordHash = oldPasswordHash;
            }
            // The new token is generated after InvalidateAllTokens, so that invalidation does not
            // catch it; ForgotAdminPassword uses the same order.
            SavePasswordData(newPasswordHash, securityQuestionAnswers);
            _throttling.ResetAttemptCount();
            LoginTokenManager.Instance.InvalidateAllTokens();
            var loginToken = LoginTokenManager.Instance.GenerateLoginToken();
            return new AdminCallResponse(loginToken);
        }

        /// <summary>
        /// Replaces the password without the old one, provided all three answers match the stored
        /// ones with the same indexes in the same order. Every answer needs a full hash here, so
        /// all three are re-encoded on save.
        /// </summary>
        public AdminCallResponse ForgotAdminPassword(string newPasswordHash, SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            if (!_adminSettingsData.Configured)
            {
                return new AdminCallResponse(ErrorCodes.NotConfigured);
            }
            if (!ValidInputParams(newPasswordHash, securityQuestionAnswers))
            {
                return new AdminCallResponse(ErrorCodes.InvalidInput);
            }
            if (_throttling.CurrentlyThrottled)
            {
                return new AdminCallResponse(ErrorCodes.Throttled);
            }
            // A wrong answer or misordered indexes count as one failed attempt; saved [4, 0, 9]
            // and submitted [0, 4, 9] fail even with correct answers.
            if (!ValidateInputSecurityQuestionsMatch(securityQuestionAnswers))
            {
                _throttling.IncrementInvalidCount();
                return new AdminCallResponse(ErrorCodes.LoginInvalid);
            }
            SavePasswordData(newPasswordHash, securityQuestionAnswers);
            _throttling.ResetAttemptCount();
            LoginTokenManager.Instance.InvalidateAllTokens();
            var loginToken = LoginTokenManager.Instance.GenerateLoginToken();
            return new AdminCallResponse(loginToken);
        }

        /// <summary>
        /// One parameter carries either a password hash or an issued token, told apart only by
        /// length: exactly 64 characters is checked as a password, anything else as a token.
        /// </summary>
        public AdminCallResponse Login(string passwordHashOrToken)
        {
            if (!_adminSettingsData.Configured)
            {
                return new AdminCallResponse(ErrorCodes.NotConfigured);
            }
            if (string.IsNullOrEmpty(passwordHashOrToken))
            {
                return new AdminCallResponse(ErrorCodes.InvalidInput);
            }
            // Throttling also covers token checks, so while throttled even a valid token gets
            // Throttled.
            if (_throttling.CurrentlyThrottled)
            {
                return new AdminCallResponse(ErrorCodes.Throttled);
            }

            if (passwordHashOrToken.Length == Sha256HashSize)
            {
                var passwordHash = passwordHashOrToken;

                if (ValidatePassword(passwordHash))
                {
                    // A password login issues a new token and clears the failed-attempt count; a
                    // token login returns the same token and leaves the count alone.
                    var loginToken = LoginTokenManager.Instance.GenerateLoginToken();
                    _throttling.ResetAttemptCount();
                    return new AdminCallResponse(loginToken);
                }
            }
            else
            {
                var loginToken = passwordHashOrToken;

                if (LoginTokenManager.Instance.LoginTokenValid(loginToken))
                {
                    return new AdminCallResponse(loginToken);
                }
            }
            // Reached by both a wrong password and a rejected token, so both count toward
            // throttling.
            _throttling.IncrementInvalidCount();
            return new AdminCallResponse(ErrorCodes.LoginInvalid);
        }

        /// <summary>
        /// Returns a bare status code rather than an AdminCallResponse; throttling is not checked,
        /// and Success follows once InvalidateToken returns.
        /// </summary>
        public int Logout(string loginToken)
        {
            if (!_adminSettingsData.Configured)
            {
                return (int) ErrorCodes.NotConfigured;
            }
            if (string.IsNullOrEmpty(loginToken))
            {
                return (int)ErrorCodes.InvalidInput;
            }
            LoginTokenManager.Instance.InvalidateToken(loginToken);
            return (int) ErrorCodes.Success;
        }

        /// <summary>
        /// Encodes the password and each new answer with PasswordProcessor, then writes the whole
        /// settings object. Input position i replaces stored position i, so the input may not be
        /// longer than the stored array; the validators require exactly three.
        /// </summary>
        private void SavePasswordData(string passwordHash, SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            var secureString = Utilities.ToSecureString(passwordHash, true);
            _adminSettingsData.EncodedPassword = PasswordProcessor.SaltHashAndEncodePassword(secureString);
            _adminSettingsData.SecurityQuestionAnswerCount = NumSecurityQuestions;
            for (var i = 0; i < securityQuestionAnswers.Length; i++)
            {
                // The saved encoded answer stays at this position when the index is unchanged and
                // no new hash was sent.
                if (!ReuseSecurityQuestionAnswer(_adminSettingsData.SecurityQuestions[i], securityQuestionAnswers[i]))
                {
                    var secureStringAnswerHash = Utilities.ToSecureString(securityQuestionAnswers[i].AnswerHash, true);
                    var encodedAnswerHash = PasswordProcessor.SaltHashAndEncodePassword(secureStringAnswerHash);
                    var answerData = new SecurityQuestionAnswerData(securityQuestionAnswers[i].QuestionIndex,
                        encodedAnswerHash);
                    _adminSettingsData.SecurityQuestions[i] = answerData;
                }
            }
            // Configured is set only after the password and answers are in place, and SaveData
            // writes them all as one serialized element.
            _adminSettingsData.Configured = true;
            SaveData();
        }

        /// <summary>
        /// Used by SetAdminPassword and ForgotAdminPassword: the password and all three answer
        /// hashes must be 64 characters, with three non-null answers whose indexes are distinct and
        /// in 0..13.
        /// </summary>
        private static bool ValidInputParams(string passwordHash, ICollection<SecurityQuestionAnswer> securityQuestionAnswers)
        {
            if (!ValidateHash(passwordHash))
            {
                return false;
            }
            // Count runs first and short-circuits, so Unique never sees a null collection or null
            // entries.
            if (!ValidateSecurityQuestionCount(securityQuestionAnswers) ||
                !ValidateSecurityQuestionUnique(securityQuestionAnswers))
            {
                return false;
            }
            if (
                securityQuestionAnswers.Any(
                    question => !ValidateHash(question.AnswerHash) || !ValidateSecurityQuestionIndex(question.QuestionIndex)))
            {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// For ChangeAdminPassword: the new hash may be null or empty, and answers that qualify for
        /// reuse skip the hash and index checks. The Where index pairs each answer with the saved
        /// entry at the same position. Example: saved [4, 0, 9] and input [(4, ""), (2, h), (9,
        /// "")] checks only the middle answer.
        /// </summary>
        private bool ValidInputParams(string oldPasswordHash, string newPasswordHash,
            SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            if (!ValidateHash(oldPasswordHash) || (!string.IsNullOrEmpty(newPasswordHash) && !ValidateHash(newPasswordHash)))
            {
                return false;
            }
            if (!ValidateSecurityQuestionCount(securityQuestionAnswers) ||
                !ValidateSecurityQuestionUnique(securityQuestionAnswers))
            {
                return false;
            }
            if (
                securityQuestionAnswers.Where(
                    (question, i) => !ReuseSecurityQuestionAnswer(_adminSettingsData.SecurityQuestions[i], question)).
                    Any(
                        question =>
                            !ValidateHash(question.AnswerHash) || !ValidateSecurityQuestionIndex(question.QuestionIndex)))
            {
                return false;
            }
            return true;
        }

        private static bool ValidateHash(string hashParam)
        {
            // Only length is checked, not that the characters are hex; null fails.
            return hashParam != null && hashParam.Length == Sha256HashSize;
        }

        private static bool ValidateSecurityQuestionIndex(int index)
        {
            return index <= SecurityQuestionMaxIndex && index >= 0;
        }

        private static bool ValidateSecurityQuestionCount(ICollection<SecurityQuestionAnswer> securityQuestionAnswers)
        {
            return securityQuestionAnswers != null && securityQuestionAnswers.Count == NumSecurityQuestions &&
                   securityQuestionAnswers.All(question => question != null);
        }

        private static bool ValidateSecurityQuestionUnique(IEnumerable<SecurityQuestionAnswer> securityQuestionAnswers)
        {
            var questionIndexes = securityQuestionAnswers.Select(securityQuestionAnswer => securityQuestionAnswer.QuestionIndex).ToList();
            // Example: indexes [2, 5, 2] give 2 distinct values against 3 entries, so the set is
            // rejected.
            return questionIndexes.Distinct().Count() == questionIndexes.Count();
        }

        private static bool ReuseSecurityQuestionAnswer(SecurityQuestionAnswerData savedAnswer,
            SecurityQuestionAnswer newAnswer)
        {
            // Both conditions must hold; a new hash for the same index replaces the answer, and an
            // empty hash with a different index fails the 64-character check later.
            return savedAnswer.QuestionIndex == newAnswer.QuestionIndex && string.IsNullOrEmpty(newAnswer.AnswerHash);
        }
        
        /// <summary>
        /// Compares the caller's hash against the stored salted encoding through PasswordProcessor;
        /// the hash itself is never stored.
        /// </summary>
        private bool ValidatePassword(string passwordHash)
        {
            var secureString = Utilities.ToSecureString(passwordHash, true);
            return PasswordProcessor.ValidatePassword(secureString, _adminSettingsData.EncodedPassword);
        }

        /// <summary>
        /// Same comparison as ValidatePassword but against a given encoded value, used for one
        /// stored security answer.
        /// </summary>
        private bool ValidateHash(string encodedHash, string inputHashData)
        {
            var secureString = Utilities.ToSecureString(inputHashData, true);
            return PasswordProcessor.ValidatePassword(secureString, encodedHash);
        }

        private bool ValidateInputSecurityQuestionsMatch(SecurityQuestionAnswer[] securityQuestionAnswers)
        {
            var savedSecurityQuestions = _adminSettingsData.SecurityQuestions;
            // A length mismatch fails before any per-position comparison.
            if (savedSecurityQuestions.Count() != securityQuestionAnswers.Count())
            {
                return false;
            }
            for (var i = 0; i < savedSecurityQuestions.Count(); i++)
            {
                // Index and answer at position i are compared only with the saved entry at
                // position i.
                if (securityQuestionAnswers[i].QuestionIndex != savedSecurityQuestions[i].QuestionIndex)
                {
                    return false;
                }
                if (!ValidateHash(savedSecurityQuestions[i].EncodedAnswer, securityQuestionAnswers[i].AnswerHash))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Serializes the whole settings object under the element name the constructor reads, so
        /// each save replaces everything stored before.
        /// </summary>
        private void SaveData()
        {
            var serializedString = Serializer.SerializeXmlElement(_adminSettingsData);
            _serviceDataFile.Save(ServiceDataElementName, serializedString);
        }
    }
}
