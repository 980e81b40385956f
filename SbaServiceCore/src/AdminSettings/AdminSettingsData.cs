/*
 * XML-serialized admin password state: a configured flag, the salted encoded password, the answer
 * count and one stored entry per security question.
 */
using System.Xml.Serialization;

namespace SbaServiceCore.AdminSettings
{
    public class AdminSettingsData
    {
        [XmlElement("Configured")]
        public bool Configured { get; set; }

        [XmlElement("EncodedPassword")]
        public string EncodedPassword { get; set; }

        [XmlElement("SecurityQuestionAnswerCount")]
        public int SecurityQuestionAnswerCount { get; set; }

        [XmlElement("SecurityQuestionAnswers")]
        public SecurityQuestionAnswerData[] SecurityQuestions { get; set; }

        public AdminSettingsData()
        {
            // Three -1 placeholders let AdminLogin index positions 0 to 2 without null checks.
            SecurityQuestions = new SecurityQuestionAnswerData[AdminLogin.NumSecurityQuestions];
            for (int i = 0; i < SecurityQuestions.Length; i++)
            {
                SecurityQuestions[i] = new SecurityQuestionAnswerData();
            }
        }
    }
}
