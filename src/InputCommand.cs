/*
 * Holds one player command and its wire format. WriteArray writes a one-byte count, then for each
 * command two bytes, three ints and a byte. ReadArray reads those fields back in the same order,
 * so the two methods must change together.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;

public struct InputCommand
{
    public TeamID Team;
    public CommandType Type;
    public int2 TargetMarkerId;
    public int ParamA;
    public byte UnitType;

    public static void WriteArray(ref DataStreamWriter writer, InputCommand[] commands)
    {
        writer.WriteByte((byte)commands.Length);
        foreach (var cmd in commands)
        {
            writer.WriteByte((byte)cmd.Team);
            writer.WriteByte((byte)cmd.Type);
            writer.WriteInt(cmd.TargetMarkerId.x);
            writer.WriteInt(cmd.TargetMarkerId.y);
            writer.WriteInt(cmd.ParamA);
            writer.WriteByte(cmd.UnitType);
        }
    }

    public static InputCommand[] ReadArray(ref DataStreamReader reader)
    {
        var count = reader.ReadByte();
        var commands = new InputCommand[count];
        for (int i = 0; i < count; i++)
        {
            commands[i].Team = (TeamID)reader.ReadByte();
            commands[i].Type = (CommandType)reader.ReadByte();
            // Arguments evaluate left to right, so x is read before y, matching the write order.
            commands[i].TargetMarkerId = new int2(reader.ReadInt(), reader.ReadInt());
            commands[i].ParamA = reader.ReadInt();
            commands[i].UnitType = reader.ReadByte();
        }
        return commands;
    }
}
