/*
 * Holds one received patient image: its path and the patient name, sex and birth-date text that
 * ZenvirioService fills in, plus computed FullName, Gender and Age. Age parses DateOfBirth on
 * every read, so that text must stay in dd.MM.yyyy form.
 */
using System;
using WelneVia;

namespace ValneNixZenvirio
{
    public class ZenvirioImage : IUploadImage
    {
        public string ID { get; set; }
        public string DateOfBirth { get; set; }
        public string FileName { get; set; }
        public string IniFile { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Sex { get; set; }

        public string FullName
        {
            get
            {
                return LastName + " " + FirstName;
            }
        }

        public int Gender
        {
            get
            {
                // Only "M" after trimming gives 0; "F", any other text or a null Sex gives 1.
                return Sex?.Trim() == "M" ? 0 : 1;
            }
        }

        public int Age
        {
            get
            {
                int age = 0;
                if ((!String.IsNullOrWhiteSpace(DateOfBirth)))
                {
                    // Throws FormatException unless DateOfBirth is exactly dd.MM.yyyy, which is
                    // the form every setter in ZenvirioService writes.
                    DateTime birthday = DateTime.ParseExact(DateOfBirth, "dd.MM.yyyy", null);
                    DateTime today = DateTime.Now;
                    age = today.Year - birthday.Year;
                    // The year difference overcounts until this year's birthday has passed:
                    // someone born in December and checked in June 30 years later first gets 30,
                    // then 29.
                    if (birthday > today.AddYears(-age)) age--;
                }

                return age;
            }
        }

        public DateTime CephDate { get; set; }

        public override string ToString()
        {
            return $"LastName - {LastName}, FirstName - {FirstName}, DateOfBirth - {DateOfBirth}, Filename - {FileName}, Sex - {Sex}";
        }
    }
}
