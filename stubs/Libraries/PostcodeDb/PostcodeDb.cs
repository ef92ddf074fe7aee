// Stand-in for the outside postcode library: looks a postcode up in the postcode table
// (postcodes.sql beside this file) through the connection string it is given.
using System;
using System.Data.SqlClient;

namespace GmgPsg.PostcodeDb
{
    public class PostcodeDb : IDisposable
    {
        private readonly SqlConnection connection;

        public PostcodeDb(string connectionString)
        {
            connection = new SqlConnection(connectionString);
        }

        public AddressDetails GetAddressFromPostcode(string postcode)
        {
            var details = new AddressDetails();
            connection.Open();
            using (var command = new SqlCommand("SELECT pc_street, pc_town FROM dbo.Postcodes WHERE pc_postcode = @postcode", connection))
            {
                command.Parameters.AddWithValue("@postcode", postcode.Trim().ToUpperInvariant());
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        details.Street = reader.GetString(0);
                        details.Town = reader.GetString(1);
                    }
                    else
                    {
                        details.ErrorMessage = string.Format("Postcode {0} was not found.", postcode);
                    }
                }
            }
            return details;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public class AddressDetails
    {
        public string Street { get; set; } = "";
        public string Town { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
    }
}
