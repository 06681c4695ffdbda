/*
 * Holds three settable string properties, each starting null, with no validation.
 */
using System;

namespace plugins
{
    public class ErroNfse
    {
        public String Codigo { get; set; }
        public String Mensagem { get; set; }
        public String Correcao { get; set; }
    }
}
