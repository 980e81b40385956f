/*
 * Wire format for one security answer sent to the service: a question index and the caller's
 * answer hash, checked and encoded by AdminLogin.
 */
using System.Runtime.Serialization;

namespace SbaServiceCore.AdminSettings
{
    [DataContract]
    public class SecurityQuestionAnswer
    {
        [DataMember]
        public int QuestionIndex { get; set; }

        [DataMember]
        public string AnswerHash { get; set; }

        public SecurityQuestionAnswer()
        {
            // -1 fails the 0..13 range check, so a default-constructed answer is rejected unless
            // its index is set.
            QuestionIndex = -1; //Set to invalid index
            AnswerHash = string.Empty;
        }

        public SecurityQuestionAnswer(int index, string answerHash)
        {
            QuestionIndex = index;
            AnswerHash = answerHash;
        }

        /// <summary>
        /// Deep copy; AnswerHash must not be null, since string.Copy throws on null.
        /// </summary>
        public static SecurityQuestionAnswer Copy(SecurityQuestionAnswer toCopy)
        {
            var copy = new SecurityQuestionAnswer
            {
                QuestionIndex = toCopy.QuestionIndex,
                AnswerHash = string.Copy(toCopy.AnswerHash)
            };

            return copy;
        }
    }
}
