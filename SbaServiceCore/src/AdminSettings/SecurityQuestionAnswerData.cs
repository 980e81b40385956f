/*
 * Stored form of one security answer inside AdminSettingsData: the question index and the answer
 * hash after PasswordProcessor salting and encoding.
 */
using System.Xml.Serialization;

namespace SbaServiceCore.AdminSettings
{
    public class SecurityQuestionAnswerData
    {
        [XmlElement("QuestionIndex")]
        public int QuestionIndex { get; set; }

        [XmlElement("EncodedAnswer")]
        public string EncodedAnswer { get; set; }

        public SecurityQuestionAnswerData()
        {
            QuestionIndex = -1;//Set to invalid index
            EncodedAnswer = string.Empty;
        }

        public SecurityQuestionAnswerData(int index, string answer)
        {
            QuestionIndex = index;
            EncodedAnswer = answer;
        }
    }
}
