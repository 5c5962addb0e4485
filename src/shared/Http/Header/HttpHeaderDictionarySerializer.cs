namespace Shared.Http.Header
{
    public static class HttpHeaderDictionarySerializer
    {
        public static string Serialize(HttpHeaderDictionary dictionary)
        {
            var build = string.Empty;
            var flag = true;
            foreach (var pair in dictionary.Headers)
            {
                if (!flag)
                    build += "\r\n";
                build = build + pair.Key + ": " + pair.Value;
                flag = false;
            }

            return build;
        }
    }
}
