/*
 * Holds simple data pairs: KeyValue carries a key, a value, a kvType and a separate dType string,
 * which default to empty text and kvType.Text, and IdName pairs an integer id with a name.
 */
using System;

namespace EvvoRix
    {
    /// <summary>
    /// Класс реализует пару ключ-значение с типом поля словаря и типом данных поля
    /// </summary>
    public class KeyValue
        {
        public string Key { get; set; }     //  ключ
        public string Value { get; set; }   //  значение
        public kvType ValueType { get; set; }   //  тип
        public string dType { get; set; }   //  тип поля данных

        public KeyValue()
            {
            Key = "";
            Value = "";
            ValueType = kvType.Text;
            dType = "";
            }

        public KeyValue(string key, string value, kvType type = kvType.Text, string dtype = "")
            {
            Key = key;
            Value = value;
            ValueType = type;
            dType = dtype;
            }

        /// <summary>
        /// This is an overload with a parameter, not an override, so string interpolation or
        /// object.ToString() still give the type name. Called directly, Key "a" and Value "1" give
        /// "a=1", or "a: 1" with sep ": ".
        /// </summary>
        public string ToString(string sep = "=")
            {
            return $"{Key}{sep}{Value}";
            }
        }

    public class IdName
        {
        public int Id;
        public string Name;

        public IdName(int id, string name)
            {
            Id = id;
            Name = name;
            }
        }
    }
