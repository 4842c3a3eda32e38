/*
 * Turns the bytes of a Windows single-byte codepage into a string. Decode asks HighTable for the
 * codepage's table, passes bytes below 0x80 through as ASCII and looks up every other byte in that
 * table by its offset from 0x80. Only codepages 1250 to 1258 have a table; any other number makes
 * HighTable return null, and Decode then falls back to Latin-1.
 */
namespace AutoTask.Core;

/// <summary>
/// Dekodowanie bajtów jednobajtowej strony kodowej Windows (1250–1258) do łańcucha znaków.
/// </summary>
internal static class SingleByteCodepage
{
    /// <summary>
    /// Each table lists the characters for bytes 0x80 upward in order, so index 0 stands for byte
    /// 0x80.
    /// </summary>
    private const string Cp1250 = "€�‚�„…†‡�‰Š‹ŚŤŽŹ�‘’“”•–—�™š›śťžź\u00A0ˇ˘Ł¤Ą¦§¨©Ş«¬\u00AD®Ż°±˛ł´µ¶·¸ąş»Ľ˝ľżŔÁÂĂÄĹĆÇČÉĘËĚÍÎĎĐŃŇÓÔŐÖ×ŘŮÚŰÜÝŢßŕáâăäĺćçčéęëěíîďđńňóôőö÷řůúűüýţ˙";
    private const string Cp1251 = "ЂЃ‚ѓ„…†‡€‰Љ‹ЊЌЋЏђ‘’“”•–—�™љ›њќћџ\u00A0ЎўЈ¤Ґ¦§Ё©Є«¬\u00AD®Ї°±Ііґµ¶·ё№є»јЅѕїАБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдежзийклмнопрстуфхцчшщъыьэюя";
    private const string Cp1252 = "€�‚ƒ„…†‡ˆ‰Š‹Œ�Ž��‘’“”•–—˜™š›œ�žŸ\u00A0¡¢£¤¥¦§¨©ª«¬\u00AD®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑÒÓÔÕÖ×ØÙÚÛÜÝÞßàáâãäåæçèéêëìíîïðñòóôõö÷øùúûüýþÿ";
    private const string Cp1253 = "€�‚ƒ„…†‡�‰�‹�����‘’“”•–—�™�›����\u00A0΅Ά£¤¥¦§¨©�«¬\u00AD®―°±²³΄µ¶·ΈΉΊ»Ό½ΎΏΐΑΒΓΔΕΖΗΘΙΚΛΜΝΞΟΠΡ�ΣΤΥΦΧΨΩΪΫάέήίΰαβγδεζηθικλμνξοπρςστυφχψωϊϋόύώ�";
    private const string Cp1254 = "€�‚ƒ„…†‡ˆ‰Š‹Œ����‘’“”•–—˜™š›œ��Ÿ\u00A0¡¢£¤¥¦§¨©ª«¬\u00AD®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏĞÑÒÓÔÕÖ×ØÙÚÛÜİŞßàáâãäåæçèéêëìíîïğñòóôõö÷øùúûüışÿ";
    private const string Cp1255 = "€�‚ƒ„…†‡ˆ‰�‹�����‘’“”•–—˜™�›����\u00A0¡¢£₪¥¦§¨©×«¬\u00AD®¯°±²³´µ¶·¸¹÷»¼½¾¿ְֱֲֳִֵֶַָֹ�ֻּֽ־ֿ׀ׁׂ׃װױײ׳״�������אבגדהוזחטיךכלםמןנסעףפץצקרשת��\u200E\u200F�";
    private const string Cp1256 = "€پ‚ƒ„…†‡ˆ‰ٹ‹Œچژڈگ‘’“”•–—ک™ڑ›œ\u200C\u200Dں\u00A0،¢£¤¥¦§¨©ھ«¬\u00AD®¯°±²³´µ¶·¸¹؛»¼½¾؟ہءآأؤإئابةتثجحخدذرزسشصض×طظعغـفقكàلâمنهوçèéêëىيîïًٌٍَôُِ÷ّùْûü\u200E\u200Fے";
    private const string Cp1257 = "€�‚�„…†‡�‰�‹�¨ˇ¸�‘’“”•–—�™�›�¯˛�\u00A0�¢£¤�¦§Ø©Ŗ«¬\u00AD®Æ°±²³´µ¶·ø¹ŗ»¼½¾æĄĮĀĆÄÅĘĒČÉŹĖĢĶĪĻŠŃŅÓŌÕÖ×ŲŁŚŪÜŻŽßąįāćäåęēčéźėģķīļšńņóōõö÷ųłśūüżž˙";
    private const string Cp1258 = "€�‚ƒ„…†‡ˆ‰�‹Œ����‘’“”•–—˜™�›œ��Ÿ\u00A0¡¢£¤¥¦§¨©ª«¬\u00AD®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂĂÄÅÆÇÈÉÊË̀ÍÎÏĐÑ̉ÓÔƠÖ×ØÙÚÛÜ\u01AF\u0303ßàáâăäåæçèéêë́íîïđ\u00F1\u0323óôơö÷øùúûüư₫ÿ";

    /// <summary>
    /// Odczytuje bajty jako jednobajtowy tekst w wybranej stronie kodowej. Bajty &lt; 0x80 są
    /// ASCII, bajty ≥ 0x80 wg tabeli. Nieobsługiwana strona kodowa → Latin-1.
    /// </summary>
    public static string Decode(ReadOnlySpan<byte> bytes, int codepage)
    {
        var table = HighTable(codepage);
        // Latin-1 maps each byte to the char with the same code, so an unsupported codepage such
        // as 65001 still yields one char per byte without error.
        if (table is null)
            return System.Text.Encoding.Latin1.GetString(bytes);

        // Each byte becomes exactly one char, so the result is as long as the input, and an empty
        // span gives an empty string.
        var chars = new char[bytes.Length];
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            // Example: byte 0x41 stays 'A', while byte 0xA5 reads table[0x25], the 38th character
            // of the table.
            chars[i] = b < 0x80 ? (char)b : table[b - 0x80];
        }
        return new string(chars);
    }

    private static string? HighTable(int codepage) => codepage switch
    {
        1250 => Cp1250,
        1251 => Cp1251,
        1252 => Cp1252,
        1253 => Cp1253,
        1254 => Cp1254,
        1255 => Cp1255,
        1256 => Cp1256,
        1257 => Cp1257,
        1258 => Cp1258,
        _ => null,
    };
}
