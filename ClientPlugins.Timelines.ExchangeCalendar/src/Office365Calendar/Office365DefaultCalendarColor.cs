namespace ManicTime.Office365Calendar
{
    public static class Office365DefaultCalendarColor
    {
        public static int Get()
        {
            return unchecked((int)0xFF0078D4);
        }
    }
}
