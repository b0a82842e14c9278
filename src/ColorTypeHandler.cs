/*
 * Dapper handler for Color that hands both directions to static, replaceable delegates shared by
 * every handler instance.
 */
using System;
using System.Data;
using System.Drawing;
using Dapper;

namespace RaldaNo.EvtaRia.Core
{
    // https://stackoverflow.com/questions/4863349/how-can-a-dapper-destination-type-be-changed-conditionally
    public class ColorTypeHandler : SqlMapper.TypeHandler<Color>
    {
        public static Func<object, Color> FromDbToColorConverter { get; set; }

        public static Func<Color, string> FindColorName { get; set; }

        /// <summary>
        /// Black is returned only when no converter is assigned.
        /// </summary>
        public override Color Parse(object value) => FromDbToColorConverter?.Invoke(value) ?? Color.Black;

        /// <summary>
        /// Without FindColorName the parameter value becomes null.
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, Color value)
            => parameter.Value = FindColorName?.Invoke(value);
    }
}
