/*
 * Holds a license user's details as seven string properties with no parsing or checks, so values
 * such as age and date stay as text.
 */
namespace EvaluateLib
{
    /// <summary>
    /// The user part of the license file, stored there as "_nam=...,_age=...,".
    /// </summary>
    public class UserInfo
    {
        private string _name;
        private string _age;
        private string _sex;
        private string _occupation;
        private string _telephone;
        private string _mail;
        /// <summary>
        /// Kept as a string like the rest, so any date format is up to whoever fills it.
        /// </summary>
        private string _adddate;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Age
        {
            get { return _age; }
            set { _age = value; }
        }

        public string Sex
        {
            get { return _sex; }
            set { _sex = value; }
        }

        public string Occupation
        {
            get { return _occupation; }
            set { _occupation = value; }
        }

        public string Telephone
        {
            get { return _telephone; }
            set { _telephone = value; }
        }

        public string Mail
        {
            get { return _mail; }
            set { _mail = value; }
        }

        public string Adddate
        {
            get { return _adddate; }
            set { _adddate = value; }
        }
    }
}
