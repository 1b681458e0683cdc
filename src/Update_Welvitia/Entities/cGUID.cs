using System;

namespace Update_Welvitia.Entities
{
    public class cGUID
    {
        //Identificador nuevo del terminal
        public string Id { get; } = Guid.NewGuid().ToString();
    }
}
