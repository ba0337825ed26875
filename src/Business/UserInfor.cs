/*
 * Holds a user's display name and type. UserLimit maps 超级用户 to 0, 企业 to 1 and any other type to 2.
 */
namespace Business
{
    public class UserInfor
    {
        public string DisplayName { get;  set;}
        public Common.StationUserType UserType{ get; set; }
        public int UserLimit{
            get{
             
                if (UserType == Common.StationUserType.超级用户) return 0;
                if (UserType == Common.StationUserType.企业) return 1;
                return 2;

            }
        }
    }
}
