// Stand-in for Unity.Services.Authentication.Identity: a way a player signs in (anonymous, unity).
namespace Unity.Services.Authentication
{
    public class Identity
    {
        public string TypeId { get; set; }
        public string UserId { get; set; }
    }
}
