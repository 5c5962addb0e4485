/*
 * Holds two license public keys as PEM text constants, one plain and one test. Because they are
 * const, each line-by-line concatenation is a single constant expression. Assemblies that
 * reference a constant embed its value, so a changed key only reaches them once they are rebuilt.
 */
namespace Shared.Client.Logic.Components.Controller
{
    public static class LicensePublicKeys
    {
            /// <summary>
            /// Every line ends with \n except the END marker, which gives standard PEM layout with
            /// no trailing newline. When editing, keep the \n separators and the BEGIN and END
            /// markers intact, because PEM readers find the key body by those markers.
            /// </summary>
            public const string LicensePublicKey =
                "-----BEGIN PUBLIC KEY-----\n" +
                "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAvenix6gDvilaDj0pXhGq\n" +
                "ny/0xjItrak/CFBd86KR236wStVJvvs6JxyxLKropXoW3dsdh3U+6U4G/IKcoAbY\n" +
                "sAvBNk82Zeimz/6NiI+1XGwqZN54loYYm+uOyKUntYo6nvil1jKqQSuC6a97vBpv\n" +
                "j6r2xQ/L9N2GO7Z1ozBLSll0VOWlNFjA92BMsjneUKtKvm2jLmqY58c3l9f7fTF1\n" +
                "LGhpnvbLE4jHXnVsVLSMIfKQXjxIQMB6vry9+E56NsnBQ16in9V2a3J4oJvY6+HE\n" +
                "7xt3ZVVczZS07nLyGyZFRmh0VEPdEN7UhWo8nh41WACB+DxOZ6tvnABLZfBz4P6c\n" +
                "Z/L2Q9gUy7idirodz1Hy5jqiQcpuosqneRc+MDncIyYT5IFrJwTvUYXdf5/vf7MY\n" +
                "h+kaRBf4TOmKEWKoX8A9/h1FwmKvJSrM2QbvTkGk5QAV3zxQVrTVqQSC6Cp6oXlF\n" +
                "d/TYLWnPG1er+rnb/QDHaqE02yZl5HFWSxrt0N+P+zK8WQTaox5wZJBSnYNE02Dn\n" +
                "h/Pq8fqi/l+0F65r6chhb8H91noCAnGcZ/uq0/eSGVMI6gav68i072IszdnpoHLu\n" +
                "Mrjy8+MQwzNsctPSQEyTC8zrOwHA7lY66TjLzR1PLdqwjjuBYRr2tBFX+8cLUGEw\n" +
                "F4CrMJMtwrQWxbSawVLqP+ECAwEAAQ==\n" +
                "-----END PUBLIC KEY-----";

            /// <summary>
            /// This has the same layout as LicensePublicKey but a different key body. The two are
            /// independent constants, so either one can be replaced alone.
            /// </summary>
            public const string LicenseTestPublicKey =
                "-----BEGIN PUBLIC KEY-----\n" +
                "MIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAtAAi7b2wq9tyczYO1JYc\n" +
                "e71ieFC74/VgcvyQa9S7zJ5mog8W7k5kMx98TpXPMAR+979W9uVFqHVprAYuPD4v\n" +
                "9MKy5MRwyCoknvLK3aisB9Gt89uIx/jYeauoZNdWXXEvVL5IkHa4Y92qY1yuWh47\n" +
                "jHnxzP4DhRkYvkC/p6hLQWNCN8hmcCxMEFScvHE2/0S/FCLQevTSYpQ9GI6RXZeo\n" +
                "vEMhsU8uLzS3Serb1IbemLrPO73mBzZXxRlGFuMdwmJ1thtN5Aj/mMAr6pyDN2V3\n" +
                "UjpqH4jLAGvTcwDzL5bAD2HS69H5DseLP79/KxkWcdewYy+lqGW78cqmNSQMmqgK\n" +
                "4sATbuwnnyMvbpBVQFKjjU8Oy8POi3xwUfWAuKiSu4gHZX2UtJlpgVnOGaoDbmwE\n" +
                "I8WuqgbVPjrRVtZ6kmhT305h8hKoLDlYv34KauYeFsz2WBFdj95KULsQxWVIrZlA\n" +
                "vE0Fp4h30Lw0SOMyEL/3VarLEHwDbDqK/2pmu70WtZ9q7kcT4pwLHPRvzF79+BX/\n" +
                "+mvJImgmmbsixTvkNrRLTF3Z/EWvqOEbboZTjk19/t8HVvp1YkZoRXtlHwWhwKpZ\n" +
                "uXLvyz/b3LG4MS3l1s3HzSnntp2HTCUNtiELBFBOMwlqpm6HzyutT1mNRLTIW7+J\n" +
                "MRrFkhPQTRUra1HH26mdPu8CAwEAAQ==\n" +
                "-----END PUBLIC KEY-----";
    }
}
